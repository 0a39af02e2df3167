/*
 * Exception type built either empty or from a message with its inner cause.
 */
using System;

namespace DORLERIA.Exceptions
{
	public class ChannelAdviceException : Exception
	{
		public ChannelAdviceException() { }

		public ChannelAdviceException(string message, Exception inner) : base(message, inner) { }

	}
}
