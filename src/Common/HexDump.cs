using System;
using System.IO;
using System.Text;

namespace Common
{
	/// <summary>
	/// Multi-line dump of binary data for logs: per line the offset, the bytes in hex and the
	/// bytes as ASCII ('.' for anything not printable).
	/// </summary>
	public static class HexDump
	{
		public static string Convert(byte[] data, int width = 16)
		{
			return Convert(data, 0, data.Length, width);
		}

		/// <summary>
		/// Dumps the content of the stream as StreamExtensions.ReadArray reads it.
		/// </summary>
		public static string Convert(Stream stream, int width = 16)
		{
			return Convert(stream.ReadArray(), width);
		}

		public static string Convert(byte[] data, int offset, int length, int width)
		{
			var sb = new StringBuilder();

			for (int line = offset; line < offset + length; line += width)
			{
				int count = Math.Min(width, offset + length - line);

				if (line > offset)
				{
					sb.AppendLine();
				}

				sb.Append(line.ToString("X8")).Append("  ");

				for (int i = 0; i < width; i++)
				{
					sb.Append(i < count ? data[line + i].ToString("X2") + " " : "   ");
				}

				sb.Append(' ');

				for (int i = 0; i < count; i++)
				{
					byte b = data[line + i];
					sb.Append(b >= 0x20 && b < 0x7F ? (char)b : '.');
				}
			}

			return sb.ToString();
		}
	}
}
