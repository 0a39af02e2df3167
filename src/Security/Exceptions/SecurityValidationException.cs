/*
 * Exception that carries only a message, for failed security validation.
 */
namespace Security.Exceptions;

using System;

public class SecurityValidationException : Exception
{
    public SecurityValidationException(string message)
       : base(message) { }
}
