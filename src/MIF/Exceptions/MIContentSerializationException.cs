/*
 * An exception for content serialization failures, with an empty constructor and one that takes a
 * message and an inner exception.
 */
using System;

namespace MIF.Exceptions
{
	public class MIContentSerializationException : Exception
	{
		public MIContentSerializationException()
		{
		}

		public MIContentSerializationException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
