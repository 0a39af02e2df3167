/*
 * Exception that carries only a caller-supplied message, with no inner exception.
 */
using System;

namespace Common.Exceptions
{
	public class Base32EncodingException : Exception {
	    public Base32EncodingException(string message) : base(message) { }
	}
}
