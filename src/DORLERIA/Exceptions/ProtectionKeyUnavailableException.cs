/*
 * Exception type whose only constructor requires a message.
 */
using System;

namespace DORLERIA.Exceptions
{
	public class ProtectionKeyUnavailableException : Exception
	{
		public ProtectionKeyUnavailableException(string message) : base(message) { }
	}
}
