/*
 * An exception for frame serialization failures; the inner exception is optional.
 */
using System;

namespace MIF.Exceptions
{
	public class MIFrameSerializationException : Exception
	{
		public MIFrameSerializationException(string message, Exception inner = null) : base(message, inner)
		{
		}
	}
}
