/*
 * Exception type with three constructors: parameterless, message only, and message plus the inner
 * exception that caused it.
 */
using System;

namespace DORLERIA.Exceptions
{
	public class RepositoryRequiredException : Exception
	{
		public RepositoryRequiredException() { }

		public RepositoryRequiredException(string message) : base(message) { }

		public RepositoryRequiredException(string message, Exception inner) : base(message, inner) { }
	}
}
