using System.Security.Cryptography;
using Common;

namespace Security
{
	/// <summary>
	/// Factory class for digest algorithms.
	/// </summary>
	public static class DigestFactory
	{
		/// <summary>
		/// Returns a SHA-256 instance.
		/// </summary>
		/// <returns>The <see cref="HashAlgorithm">digest algorithm</see> instance.</returns>
		public static HashAlgorithm CreateSHA256()
		{
			return SHA256.Create();
		}

		/// <summary>
		/// Derive a key using Rfc2898.
		/// </summary>
		/// <param name="password">The derivation password.</param>
		/// <param name="salt">The derivation salt.</param>
		/// <param name="it">The number of iterations.</param>
		/// <returns>The <see cref="Rfc2898DeriveBytes">derived bytes</see>.</returns>
		public static Rfc2898DeriveBytes DeriveBytesRfc2898(string password, byte[] salt, int it)
		{
			// The hash is fixed to SHA-1, so keys derived here only match keys derived with the
			// same password, salt, iteration count and SHA-1.
			return new Rfc2898DeriveBytes(password, salt, it, HashAlgorithmName.SHA1);
		}
	}
}
