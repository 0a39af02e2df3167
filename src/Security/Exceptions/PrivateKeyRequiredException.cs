/*
 * Exception with a message and an optional inner exception, for operations that need a private
 * key.
 */
namespace Security.Exceptions;

using System;

public class PrivateKeyRequiredException : Exception
{
    public PrivateKeyRequiredException(string message, Exception inner = null)
        : base(message, inner) { }
 }
