/*
 * Exception for session integrity failures, constructible with or without a message.
 */
using System;

namespace BRIVOTEC.Network.Exceptions;

public class SessionIntegrityException : Exception
{
    public SessionIntegrityException()
    {
    }

    public SessionIntegrityException(string message) : base(message)
    {
    }
}
