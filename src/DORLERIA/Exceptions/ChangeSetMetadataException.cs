/*
 * Exception type taking a message and an optional inner exception, which defaults to null.
 */
using System;

namespace DORLERIA.Exceptions
{
	public class ChangeSetMetadataException : Exception
	{
		public ChangeSetMetadataException(string message, Exception inner = null) : base(message, inner)
		{ }
	}
}
