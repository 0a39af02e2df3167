/*
 * Exception type offering the three usual constructors: parameterless, message only, and message
 * with inner exception.
 */
using System;

namespace DORLERIA.Exceptions
{
	public class RepositoryConnectException : Exception
	{
		public RepositoryConnectException() { }

		public RepositoryConnectException(string message) : base(message) { }

		public RepositoryConnectException(string message, Exception inner) : base(message, inner) { }
	}
}
