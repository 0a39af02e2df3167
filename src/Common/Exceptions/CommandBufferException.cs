/*
 * Exception that carries only a caller-supplied message, with no inner exception.
 */
using System;

namespace Common.Exceptions
{
	public class CommandBufferException : Exception
    {
		public CommandBufferException(string message) : base(message) { }
	}
}
