/*
 * Exception that carries only a message, for an unavailable security service.
 */
namespace Security.Exceptions;

using System;

public class SecurityServiceUnavailableException : Exception
{
    public SecurityServiceUnavailableException(string message)
        : base(message) { }
}
