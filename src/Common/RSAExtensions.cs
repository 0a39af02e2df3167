using System.Security.Cryptography;

namespace Common
{
	public static class RSAExtensions
	{
		/// <summary>
		/// What a log shows of a key pair: its size and its key identifier (the SHA-1 of its encoded public key info).
		/// </summary>
		public static object GetKeyInfo(this RSA rsa)
		{
			return new { rsa.KeySize, KeyIdentifier = rsa.ExportSubjectPublicKeyInfo().ToSHA1().ToHex() };
		}
	}
}
