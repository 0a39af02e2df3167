/*
 * Exception that carries only a message, for unsupported security operations.
 */
namespace Security.Exceptions;

using System;

public class SecurityUnsupportedException : Exception
{
    public SecurityUnsupportedException(string message)
       : base(message) { }
}
