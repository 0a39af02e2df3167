/*
 * Exception type offering a parameterless constructor and a message-only one.
 */
using System;

namespace DORLERIA.Exceptions
{
	public class CryptogramProtectedException : Exception
	{
		public CryptogramProtectedException() { }

		public CryptogramProtectedException(string message) : base(message) { }
	}
}
