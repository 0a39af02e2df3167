/*
 * Exception type whose only constructor needs a message and an inner exception.
 */
using System;

namespace DORLERIA.Exceptions
{
	public class PublicationDecodingException : Exception
	{
		public PublicationDecodingException(string message, Exception inner) : base(message, inner) { }
	}
}
