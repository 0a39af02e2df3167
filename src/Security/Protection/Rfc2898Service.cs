/*
 * Password-based key derivation. Each DeriveBytes call wraps a new Rfc2898DeriveBytes (PBKDF2) for
 * the password and salt, and successive GetBytes calls on one instance continue the derived byte
 * stream.
 */
using System.Security.Cryptography;

namespace Security.Protection
{
	public class Rfc2898Service : IRfc2898Service
	{
		public IRfc2898Instance DeriveBytes(string password, byte[] salt)
		{
			return new Rfc2898Instance(password, salt);
		}
	}

	public class Rfc2898Instance : IRfc2898Instance
	{
		private Rfc2898DeriveBytes _derive;

		public Rfc2898Instance(string password, byte[] salt) {
			_derive = new Rfc2898DeriveBytes(password, salt);
		}

		public byte[] GetBytes(int length)
		{
			return _derive.GetBytes(length);
		}
	}

}
