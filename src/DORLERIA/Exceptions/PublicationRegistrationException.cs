/*
 * Exception type built either with no arguments or from a message and its inner exception.
 */
using System;

namespace DORLERIA.Exceptions
{
	public class PublicationRegistrationException : Exception
	{
		public PublicationRegistrationException() { }

		public PublicationRegistrationException(string message, Exception inner) : base(message, inner) { }
	}
}
