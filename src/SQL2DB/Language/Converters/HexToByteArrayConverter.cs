using System;

namespace SQL2DB.Language.Converters
{
	/// <summary>
	/// Converts hexadecimal text into binary bytes.
	/// </summary>
	internal class HexToByteArrayConverter
	{
		/// <summary>
		/// Makes two passes: the first counts digits and validates them, the second packs them, so
		/// the array is allocated only once.
		/// </summary>
		public byte[] Convert(string text)
		{
			if (text.StartsWith("0x"))
				text = text.Substring(2);
			int cnt = 0;
			byte[] result = null;
			int i = 0;
			for (int p = 1; p <= 2; p++)
			{
				foreach (char c in text)
				{
					int nibble = ConvertDigit(c);
					// first, count
					if (1 == p) { cnt++; continue; }

					// then, calculate
					// even digits are decoded in the upper bits
					// odd digits are decoded in the lower bits
					bool odd = 1 == (i & 1);
					// Digits go high nibble first: "0x1A2" gives 3 digits, 2 bytes, {0x1A, 0x20};
					// an odd count leaves the last low nibble zero.
					result[i >> 1] |= (byte)(nibble << (odd ? 0 : 4));
					i += 1;
				}

				// Rounds the digit count up to even before halving: 3 becomes 4, which gives 2
				// bytes.
				if (1 == p) result = new byte[((cnt + 1) & ~1) >> 1];
			}
			return result;
		}

		private int ConvertDigit(char c)
		{
			if ('0' <= c && c <= '9') return c - '0';
			if ('a' <= c && c <= 'f') return c - 'a' + 10;
			if ('A' <= c && c <= 'F') return c - 'A' + 10;
			throw new ArgumentException("string data contains non-hexadecimal symbols.");
		}
	}
}
