/*
 * Exception type whose only constructor needs a message and an inner exception.
 */
using System;

namespace DORLERIA.Exceptions
{
	public class InventoryUnavailableException : Exception
	{
		public InventoryUnavailableException(string message, Exception inner) : base(message, inner) { }
	}
}
