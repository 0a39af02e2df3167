using System;
using System.IO;
using System.Text;
using Common.Exceptions;

namespace Common
{
	/// <summary>
	/// Reads and writes the NB stream elements: numbers in the IntegerEncoding format, buffers as
	/// their length (a number) followed by the bytes, and strings as the buffer of their UTF-8
	/// bytes.
	/// </summary>
	public static class NBStreamExtensions
	{
		public static void WriteVarInteger(this Stream stream, long value)
		{
			byte[] buffer = new byte[IntegerEncoding.MaximumLength];
			stream.Write(buffer, 0, IntegerEncoding.Encode(value, buffer));
		}

		public static void WriteVarBuffer(this Stream stream, byte[] buffer)
		{
			stream.WriteVarInteger(buffer.Length);
			stream.Write(buffer, 0, buffer.Length);
		}

		public static void WriteString(this Stream stream, string value)
		{
			stream.WriteVarBuffer(Encoding.UTF8.GetBytes(value));
		}

		/// <summary>
		/// Throws NBEncodingException when the stream ends inside the number.
		/// </summary>
		public static long ReadVarInteger(this Stream stream)
		{
			return IntegerEncoding.Decode(() =>
			{
				int b = stream.ReadByte();

				if (b < 0)
				{
					throw new NBEncodingException("E2871-02: end of stream inside a variable-length integer.");
				}

				return (byte)b;
			});
		}

		public static int ReadVarInt32(this Stream stream)
		{
			return (int)stream.ReadVarInteger();
		}

		public static byte[] ReadVarBuffer(this Stream stream)
		{
			return stream.ReadBuffer(stream.ReadVarInteger());
		}

		public static string ReadString(this Stream stream)
		{
			return Encoding.UTF8.GetString(stream.ReadVarBuffer());
		}

		/// <summary>
		/// Reads exactly length bytes; throws NBEncodingException when the stream ends first.
		/// </summary>
		public static byte[] ReadBuffer(this Stream stream, long length)
		{
			if (length < 0)
			{
				throw new NBEncodingException("E2871-03: negative buffer length " + length + ".");
			}

			byte[] buffer = new byte[length];
			int offset = 0;

			while (offset < buffer.Length)
			{
				int count = stream.Read(buffer, offset, buffer.Length - offset);

				if (count <= 0)
				{
					throw new NBEncodingException("E2871-04: end of stream after " + offset + " of " + length + " bytes.");
				}

				offset += count;
			}

			return buffer;
		}
	}
}
