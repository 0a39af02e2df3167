using System;
using Common.Exceptions;

namespace Common
{
	/// <summary>
	/// Base32 text of binary data (digests, key identifiers, random names): the RFC 4648 alphabet
	/// A-Z, 2-7, five bits per character, first byte first, without '=' padding. 20 bytes give 32
	/// characters, 32 bytes give 52. Decoding also takes lower case letters and accepts only the
	/// text that GetString gives for some bytes.
	/// </summary>
	public static class Base32Encoding
	{
		private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

		public static string GetString(byte[] data)
		{
			char[] text = new char[(data.Length * 8 + 4) / 5];
			int bits = 0, count = 0, n = 0;

			foreach (byte b in data)
			{
				bits = ((bits << 8) | b) & 0xFFF;
				count += 8;

				while (count >= 5)
				{
					count -= 5;
					text[n++] = Alphabet[(bits >> count) & 31];
				}
			}

			// The last character carries the remaining bits, filled up with zero bits.
			if (count > 0)
			{
				text[n++] = Alphabet[(bits << (5 - count)) & 31];
			}

			return new string(text);
		}

		/// <summary>
		/// Throws Base32EncodingException when the text is not Base32.
		/// </summary>
		public static byte[] GetBytes(string text)
		{
			if (!TryGetBytes(text, out byte[] data))
			{
				throw new Base32EncodingException("E2871-05: text " + (text == null ? "(null)" : "'" + text + "'") + " is not Base32.");
			}

			return data;
		}

		/// <summary>
		/// False for null, for characters outside the alphabet, for a length that no byte count
		/// gives (1, 3 or 6 characters past a multiple of 8) and for non-zero fill bits.
		/// </summary>
		public static bool TryGetBytes(string text, out byte[] data)
		{
			data = null;

			if (text == null)
			{
				return false;
			}

			byte[] result = new byte[text.Length * 5 / 8];

			// A byte count gives a character count with a remainder of 0, 2, 4, 5 or 7 per 8.
			if ((result.Length * 8 + 4) / 5 != text.Length)
			{
				return false;
			}

			int bits = 0, count = 0, n = 0;

			foreach (char c in text)
			{
				int v = Alphabet.IndexOf(char.ToUpperInvariant(c));

				if (v < 0)
				{
					return false;
				}

				bits = ((bits << 5) | v) & 0xFFF;
				count += 5;

				if (count >= 8)
				{
					count -= 8;
					result[n++] = (byte)(bits >> count);
				}
			}

			if ((bits & ((1 << count) - 1)) != 0)
			{
				return false;
			}

			data = result;
			return true;
		}
	}
}
