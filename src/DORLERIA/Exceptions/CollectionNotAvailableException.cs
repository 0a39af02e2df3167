/*
 * Exception type whose only constructor takes a message.
 */
using System;

namespace DORLERIA.Exceptions
{
	public class CollectionNotAvailableException : Exception
	{
		public CollectionNotAvailableException(string message) : base(message) { }
	}
}
