using System;
using Common.Exceptions;

namespace Common
{
	/// <summary>
	/// Variable-length integers, the number format of the NB streams (see NBStreamExtensions).
	/// The value is first mapped to an unsigned number so that small negative values stay short
	/// (0, -1, 1, -2, 2, ... become 0, 1, 2, 3, 4, ...), then written seven bits per byte, lowest
	/// bits first; the high bit of a byte is set when another byte follows. A long takes 1 to 10
	/// bytes, e.g. 35 gives 0x46, -1 gives 0x01 and 300 gives 0xD8 0x04.
	/// </summary>
	public static class IntegerEncoding
	{
		/// <summary>
		/// The most bytes one encoded long takes.
		/// </summary>
		public const int MaximumLength = 10;

		/// <summary>
		/// Writes the value into buffer from index 0 and returns the number of bytes written.
		/// </summary>
		public static int Encode(long value, byte[] buffer)
		{
			ulong u = (ulong)((value << 1) ^ (value >> 63));
			int length = 0;

			while (u >= 0x80)
			{
				buffer[length++] = (byte)(u | 0x80);
				u >>= 7;
			}

			buffer[length++] = (byte)u;
			return length;
		}

		/// <summary>
		/// Reads one value, taking its bytes one at a time from readbyte.
		/// </summary>
		public static long Decode(Func<byte> readbyte)
		{
			ulong u = 0;

			for (int shift = 0; ; shift += 7)
			{
				if (shift >= 7 * MaximumLength)
				{
					throw new NBEncodingException("E2871-01: variable-length integer exceeds " + MaximumLength + " bytes.");
				}

				byte b = readbyte();
				u |= (ulong)(b & 0x7F) << shift;

				if ((b & 0x80) == 0)
				{
					break;
				}
			}

			return (long)(u >> 1) ^ -(long)(u & 1);
		}
	}
}
