using System;
using Common;
using Security.Interfaces;

namespace Security.Passwords
{
	internal partial class PlainTextPassword : IPasswordKeyHandle
	{
		/// <summary>
		/// The password as UTF-8 bytes.
		/// </summary>
		public Byte[] GetPassword() { return _plaintext.ToUTF8(); }
		//---------------------------------------------------------------------------

		/// <summary>
		/// True when the given handle holds the same password bytes.
		/// </summary>
		public Boolean ComparePassword(IPasswordKeyHandle password) { return new ByteArrayComparer().Equals(GetPassword(), password.GetPassword()); }
		//---------------------------------------------------------------------------
	}   // class PlainTextPassword
}   // namespace
