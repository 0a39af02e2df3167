using System;
using System.Globalization;

namespace Common
{
	/// <summary>
	/// Text forms of UTC instants. Base36: the ticks in base 36, lower case, most significant digit
	/// first (12 characters for present-day times). U10: the decimal digits of the UTC time,
	/// "yyyyMMddHHmmssfffffff" (21 digits). Both keep every tick; decoding gives DateTimeKind.Utc.
	/// </summary>
	public static class DateTimeEncoding
	{
		private const string Digits36 = "0123456789abcdefghijklmnopqrstuvwxyz";
		private const string FormatU10 = "yyyyMMddHHmmssfffffff";

		public static string EncodeBase36(this DateTime t)
		{
			long ticks = t.Ticks;
			char[] text = new char[12];
			int n = text.Length;

			do
			{
				text[--n] = Digits36[(int)(ticks % 36)];
				ticks /= 36;
			}
			while (ticks > 0);

			return new string(text, n, text.Length - n);
		}

		/// <summary>
		/// Takes upper and lower case digits; throws FormatException for any other text.
		/// </summary>
		public static DateTime DecodeBase36(string text)
		{
			if (!TryDecodeBase36(text, out DateTime result))
			{
				throw new FormatException("E2871-06: time value '" + text + "' is not Base36.");
			}

			return result;
		}

		public static string EncodeU10(DateTime t)
		{
			return t.ToString(FormatU10, CultureInfo.InvariantCulture);
		}

		public static bool TryDecodeU10(string text, out DateTime result)
		{
			return DateTime.TryParseExact(text, FormatU10, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out result);
		}

		/// <summary>
		/// Decodes either form, told apart by their length: 21 decimal digits are U10, anything
		/// else is Base36. Null for null, empty or text that neither form decodes.
		/// </summary>
		public static DateTime? DecodeDetect(string text)
		{
			DateTime result;

			if (string.IsNullOrEmpty(text))
			{
				return null;
			}

			if (text.Length == FormatU10.Length ? TryDecodeU10(text, out result) : TryDecodeBase36(text, out result))
			{
				return result;
			}

			return null;
		}

		private static bool TryDecodeBase36(string text, out DateTime result)
		{
			result = default(DateTime);

			if (string.IsNullOrEmpty(text) || text.Length > 12)
			{
				return false;
			}

			long ticks = 0;

			foreach (char c in text)
			{
				int v = Digits36.IndexOf(char.ToLowerInvariant(c));

				if (v < 0)
				{
					return false;
				}

				ticks = ticks * 36 + v;
			}

			if (ticks > DateTime.MaxValue.Ticks)
			{
				return false;
			}

			result = new DateTime(ticks, DateTimeKind.Utc);
			return true;
		}
	}
}
