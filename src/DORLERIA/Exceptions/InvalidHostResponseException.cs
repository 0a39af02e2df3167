/*
 * Exception type offering a parameterless constructor and a message-only one.
 */
using System;

namespace DORLERIA.Exceptions
{
	public class InvalidHostResponseException : Exception
	{
		public InvalidHostResponseException() { }

		public InvalidHostResponseException(string message) : base(message) { }

	}
}
