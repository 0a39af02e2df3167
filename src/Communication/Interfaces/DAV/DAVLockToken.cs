using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Common;

namespace Communication.Interfaces.DAV
{
	/// <summary>
	/// A DAV lock token.
	/// </summary>
	public class DAVLockToken : ILockToken
	{
		public DAVLockSpec Spec { get; }

		public string Key { get; }

		public object LockHandle { get; set; }

		public DAVLockToken(DAVLockSpec spec)
		{
			Spec = spec;

			// 32 random bytes give 256 bits, which in base-32 text come to 52 characters.
			var random = new byte[32];

			RandomNumberGenerator.Create().GetBytes(random);

			// The key has the form "quasadex:dav-lock:" followed by 52 characters, and Validate must
			// agree with this shape for issued tokens to be accepted.
			Key = "quasadex:dav-lock:"+random.ToBase32();
		}

		public DAVLockToken(DAVLockSpec spec, string token, object handle)
		{
			Spec       = spec;
			Key        = token;
			LockHandle = handle;
		}

		/// <summary>
		/// The information carries no key, so a token built from it gets a fresh key as a new token
		/// does, and keeps the lock's handle.
		/// </summary>
		public DAVLockToken(IDAVLockInformation info)
		{
			Spec       = new DAVLockSpec("unspecified@lockowner.example");
			Key        = new DAVLockToken(Spec).Key;
			LockHandle = info.Handle;
		}

		public override string ToString()
		{
			return "DAVLockToken("+Key+")";
		}

		public static bool Validate(string key)
		{
			// The pattern allows only "quasadex:dav-lock:" followed by exactly 52 upper-case letters or digits;
			// a fresh Regex is built on every call.
			return new Regex("^quasadex\\:dav-lock\\:[A-Z0-9]{52}$").IsMatch(key);
		}
	}
}
