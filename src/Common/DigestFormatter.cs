namespace Common
{
	/// <summary>
	/// Short forms of digests and key identifiers for logs and names: the first 20 or 7 characters
	/// of their Base32 text. Null gives null.
	/// </summary>
	public static class DigestFormatter
	{
		public static string To20String(this byte[] digest)
		{
			return digest == null ? null : Prefix(Base32Encoding.GetString(digest), 20);
		}

		public static string To7String(this byte[] digest)
		{
			return digest == null ? null : Prefix(Base32Encoding.GetString(digest), 7);
		}

		/// <summary>
		/// For a digest that is already Base32 text.
		/// </summary>
		public static string To20String(this string digest)
		{
			return digest == null ? null : Prefix(digest, 20);
		}

		public static string To7String(this string digest)
		{
			return digest == null ? null : Prefix(digest, 7);
		}

		private static string Prefix(string text, int length)
		{
			return text.Length <= length ? text : text.Substring(0, length);
		}
	}
}
