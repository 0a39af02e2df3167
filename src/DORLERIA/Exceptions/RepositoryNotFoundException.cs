/*
 * Exception type with three constructors: parameterless, message only, and message plus the inner
 * exception that caused it.
 */
using System;

namespace DORLERIA.Exceptions
{
	public class RepositoryNotFoundException : Exception
	{
		public RepositoryNotFoundException() { }

		public RepositoryNotFoundException(string message) : base(message) { }

		public RepositoryNotFoundException(string message, Exception inner) : base(message, inner) { }
	}
}
