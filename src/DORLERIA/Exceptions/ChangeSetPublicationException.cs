/*
 * Exception type taking a message and an optional inner exception, null when omitted.
 */
using System;

namespace DORLERIA.Exceptions
{
	public class ChangeSetPublicationException : Exception
	{
		public ChangeSetPublicationException(string message, Exception inner = null) : base(message, inner)
		{ }
	}
}
