/*
 * Exception for session identifier problems, constructible with or without a message.
 */
using System;

namespace BRIVOTEC.Network.Exceptions;

public class SessionIdentifierException : Exception
{
    public SessionIdentifierException()
    {

    }

    public SessionIdentifierException(string message) :base(message)
    {

    }
}
