/*
 * Exception that carries only a caller-supplied message, with no inner exception.
 */
using System;

namespace Common.Exceptions
{
	public class XmlTokenException : Exception
    {
		public XmlTokenException(string message) : base(message) { }
	}
}
