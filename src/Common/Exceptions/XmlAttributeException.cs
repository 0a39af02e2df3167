/*
 * Exception that carries only a caller-supplied message, with no inner exception.
 */
using System;

namespace Common.Exceptions
{
	public class XmlAttributeException : Exception
    {
		public XmlAttributeException(string message) : base(message) { }
	}
}
