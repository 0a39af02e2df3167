/*
 * Exception whose single constructor requires both a message and the inner exception.
 */
using System;

namespace Common.Exceptions
{
	public class ProcessRunnerException : Exception
	{
		public ProcessRunnerException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
