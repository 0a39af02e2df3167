using System;

namespace Common
{
	/// <summary>
	/// Hexadecimal text of binary data, two upper case digits per byte.
	/// </summary>
	public static class HexEncoding
	{
		public static string GetString(byte[] data)
		{
			return Convert.ToHexString(data);
		}

		/// <summary>
		/// Takes upper and lower case digits; throws FormatException for anything else.
		/// </summary>
		public static byte[] GetBytes(string text)
		{
			return Convert.FromHexString(text);
		}
	}
}
