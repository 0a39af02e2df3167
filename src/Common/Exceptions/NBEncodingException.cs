/*
 * Exception that carries only a caller-supplied message, with no inner exception.
 */
using System;

namespace Common.Exceptions
{
	public class NBEncodingException : Exception
	{
		public NBEncodingException(string message) : base(message)
		{
		}
	}
}
