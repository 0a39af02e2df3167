/*
 * Exception type whose only constructor requires both a message and an inner exception.
 */
using System;

namespace DORLERIA.Exceptions
{
	public class InvalidPasswordException : Exception
	{
		public InvalidPasswordException(string message, Exception inner) : base(message, inner) { }
	}
}
