/*
 * Exception type whose only constructor requires a message.
 */
using System;

namespace DORLERIA.Exceptions
{
	public class RepositoryAccessException : Exception
	{
		public RepositoryAccessException(string message) : base(message) { }
	}
}
