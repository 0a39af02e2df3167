/*
 * Exception for authentication failures; it carries only a message text.
 */
using System;

namespace BRIVOTEC.Network.Exceptions;

public class AuthenticationException : Exception
{
    public AuthenticationException(string message): base(message)
    {

    }
}
