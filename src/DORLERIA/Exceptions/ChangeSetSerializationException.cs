/*
 * Exception type built from a message and an optional inner exception, null by default.
 */
using System;

namespace DORLERIA.Exceptions
{
	public class ChangeSetSerializationException : Exception
	{
		public ChangeSetSerializationException(string message, Exception inner = null) : base(message, inner)
		{ }
	}
}
