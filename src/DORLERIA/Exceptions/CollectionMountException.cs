/*
 * Exception type built either with no arguments or from a message with its inner exception.
 */
using System;

namespace DORLERIA.Exceptions
{
	public class CollectionMountException : Exception
	{
		public CollectionMountException() { }

		public CollectionMountException(string message, Exception innerException) : base(message, innerException) { }

	}
}
