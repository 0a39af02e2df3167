/*
 * Exception with a message and an optional inner exception that defaults to null.
 */
using System;

namespace Common.Exceptions
{
	public class ServiceBusyException : Exception
	{
		public ServiceBusyException(string message, Exception inner = null) : 
			base(message, inner) { }
	}
}
