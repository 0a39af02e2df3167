/*
 * Exception type whose only constructor requires a message.
 */
using System;

namespace DORLERIA.Exceptions
{
	public class CredentialMissingException : Exception
	{
		public CredentialMissingException(string message) : base(message) { }
	}
}
