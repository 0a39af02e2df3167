/*
 * Exception that carries only a caller-supplied message, with no inner exception.
 */
using System;

namespace Common.Exceptions
{
	public class TypeResolverException : Exception
	{
		public TypeResolverException(string message) : base(message)
		{
		}
	}
}
