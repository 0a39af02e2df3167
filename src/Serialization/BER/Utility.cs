using System;
using System.IO;
using System.Text;

namespace Serialization.BER
{
	public class Utility
	{
        public delegate void WriteHandler(Stream s);
		/// <summary>
		/// Formats binary data for easy reading.
		/// </summary>
		/// <param name="bytes">Source data.</param>
		/// <param name="maxwidth">Number of bytes per line.</param>
		/// <param name="indent">Indention applied for each line.</param>
		/// <returns></returns>
		public static string BinaryToHex(byte[] bytes, int maxwidth = int.MaxValue, int indent = 0)
		{
			StringBuilder sb = new StringBuilder();
			// A null array yields an empty string.
			if(null != bytes)
			{
				for(int i = 0; i < bytes.Length; i++)
				{
					// Breaks before every maxwidth-th byte but never before the first, and indents
					// only continuation lines. With 20 bytes and width 16, the last 4 go on a
					// second line.
					if(0 < i && 0 == (i % maxwidth))
					{
						sb.AppendLine();
						sb.Append(new string(' ', indent));
					}

					sb.AppendFormat("{0:X2}", bytes[i]);
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Formats an ASN1 tree structure for easy reading.
		/// </summary>
		/// <param name="depth">Depth of tag nesting.</param>
		/// <param name="sb"></param>
		/// <param name="node"></param>
		private static void BerPrint(int depth, StringBuilder sb, BERNode node)
		{
			// One space of indent per nesting level.
			string indent = new string(' ', depth);
			string header = indent + node.Tag.GetASN1Name();
			if(node.Tag.IsConstructed)
			{
				sb.Append(header+" {\n");
				foreach(var subnode in node.Nodes)
				{
					BerPrint(depth+1, sb, subnode);
				}
				sb.Append(indent+"}\n");
			}
			else
			{
				// try to decode the raw value based on type
				var type = node.Tag.GetDataFormat();
				switch(type)
				{
				case TagDataFormat.objectidentifier:
				{
					var oid = new ObjectIdentifier(node.Value);
					sb.Append(header.PadRight(40) + oid.ToString() + "\n");
					break;
				}
				case TagDataFormat.integer:
				case TagDataFormat.binary:
				// Integer values are shown as hex, like binary, not decoded to a number.
				default:
					sb.Append(header.PadRight(40) + BinaryToHex(node.Value, 16, 40) + "\n");
					break;
				case TagDataFormat.text:
				case TagDataFormat.date:
				{
					var text = node.GetUTF8String();
					// Line breaks are replaced so each node stays on one output line.
					text = text.Replace('\r', ' ').Replace('\n', ' ');
					sb.Append(header.PadRight(40) + text + "\n");
					break;
				}
				}
			}
		}

		/// <summary>
		/// Formats an ASN1 tree structure for easy reading.
		/// </summary>
		/// <param name="root"></param>
		/// <returns></returns>
		public static string BerPrettyPrint(BERNode node)
		{
			var sb = new StringBuilder();
			BerPrint(0, sb, node);
			return sb.ToString();
		}

		/// <summary>
		/// Generic comparison function for unequal sized byte arrays, such as
		/// object identifiers, we use. 
		/// </summary>
		/// <remarks>
		/// The shorter array sorts first; arrays of equal length are compared
		/// byte by byte.</remarks>
		/// <param name="b1"></param>
		/// <param name="b2"></param>
		/// <returns>See remarks.</returns>
		public static int ByteArrayCompare(byte[] b1, byte[] b2)
		{
			// Length decides first, so {0x02} sorts before {0x01, 0x00}.
			if(b1.Length < b2.Length)
				return -1;

			if(b1.Length > b2.Length)
				return 1;

			for(int i = 0; i < b1.Length; i++)
			{
				if(b1[i] < b2[i])
					return -1;

				if(b1[i] > b2[i])
					return 1;
			}
			return 0;
		}

		public static byte[] GetOuterBytes(WriteHandler handler)
		{
			byte[] outer = null;
			using(var outer_stream = new MemoryStream()) {
				handler(outer_stream);
				// Rewinds because the handler leaves the position at the end of what it wrote.
				outer_stream.Seek(0, SeekOrigin.Begin);
				outer = new byte[outer_stream.Length];
				outer_stream.Read(outer, 0, outer.Length);
			}
			return outer;
		}

	}
}
