using System;
using System.Security.Cryptography;

namespace Common
{
	/// <summary>
	/// Helpers on byte arrays: text forms, digests, slices and in-place XOR.
	/// </summary>
	public static partial class ByteArrayExtensions
	{
		public static string ToBase32(this byte[] data)
		{
			return Base32Encoding.GetString(data);
		}

		/// <summary>
		/// Upper case hex of all bytes.
		/// </summary>
		public static string ToHex(this byte[] data)
		{
			return HexEncoding.GetString(data);
		}

		/// <summary>
		/// Upper case hex of at most maxlength bytes from offset.
		/// </summary>
		public static string ToHex(this byte[] data, int offset, int maxlength)
		{
			return Convert.ToHexString(data, offset, Math.Min(maxlength, data.Length - offset));
		}

		public static string ToHexDump(this byte[] data)
		{
			return HexDump.Convert(data);
		}

		public static byte[] ToSHA1(this byte[] data)
		{
			return SHA1.HashData(data);
		}

		public static byte[] ToSHA256(this byte[] data)
		{
			return SHA256.HashData(data);
		}

		/// <summary>
		/// A new array with length bytes of data from offset.
		/// </summary>
		public static byte[] Extract(this byte[] data, int offset, int length)
		{
			byte[] result = new byte[length];
			Array.Copy(data, offset, result, 0, length);
			return result;
		}

		public static byte[] CloneBuffer(this byte[] data)
		{
			return (byte[])data.Clone();
		}

		/// <summary>
		/// A new array of data followed by each of more.
		/// </summary>
		public static byte[] Concat(this byte[] data, params byte[][] more)
		{
			int length = data.Length;
			foreach (byte[] item in more)
			{
				length += item.Length;
			}

			byte[] result = new byte[length];
			data.CopyTo(result, 0);
			length = data.Length;
			foreach (byte[] item in more)
			{
				item.CopyTo(result, length);
				length += item.Length;
			}

			return result;
		}

		/// <summary>
		/// XORs argument into data, in place, over the length of the shorter of the two.
		/// </summary>
		public static void Xor(this byte[] data, byte[] argument)
		{
			for (int i = 0; i < Math.Min(data.Length, argument.Length); i++)
			{
				data[i] ^= argument[i];
			}
		}

		public static int CompareS(this byte[] data, byte[] other)
		{
			return ByteArrayComparer.CompareS(data, other);
		}
	}
}
