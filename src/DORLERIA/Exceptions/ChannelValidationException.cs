/*
 * Exception type constructed either with no arguments or from a message and its inner cause.
 */
using System;

namespace DORLERIA.Exceptions
{
	public class ChannelValidationException : Exception
	{
		public ChannelValidationException() { }

		public ChannelValidationException(string message, Exception inner) : base(message, inner) { }

	}
}
