/*
 * Wraps a plain-text password as a password handle; GetPlainText returns the stored string
 * unchanged and always reports success.
 */
using System;
using Security.Interfaces.Passwords;

namespace Security.Passwords
{
	internal partial class PlainTextPassword : IPasswordHandle
	{
		/// <summary>
		/// Kept exactly as passed to the constructor, null included.
		/// </summary>
		String _plaintext;

		public Exception Error { get; }
		//---------------------------------------------------------------------------

		internal PlainTextPassword(String plaintext) { _plaintext = plaintext; }
		//---------------------------------------------------------------------------

		public Boolean GetPlainText(out String password) { password = _plaintext; return true; }
		//---------------------------------------------------------------------------
	}   // class PlainTextPassword
}   // namespace
