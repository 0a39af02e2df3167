/*
 * Exception type built either empty or from a message together with its inner exception.
 */
using System;

namespace DORLERIA.Exceptions
{
	public class InvalidUserNameException : Exception
	{
		public InvalidUserNameException() : base() { }

		public InvalidUserNameException(string message, Exception inner) : base(message, inner) { }
	}
}
