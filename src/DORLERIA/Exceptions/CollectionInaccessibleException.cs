/*
 * Exception type whose only constructor requires a message.
 */
using System;

namespace DORLERIA.Exceptions
{
	public class CollectionInaccessibleException : Exception
	{
		public CollectionInaccessibleException(string message) : base(message)
		{ }
	}
}
