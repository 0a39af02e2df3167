/*
 * Exception for unavailable public bindings, carrying only a message text.
 */
using System;

namespace BRIVOTEC.Network.Exceptions;

public class PublicBindingsUnavailableException: Exception
{
    public PublicBindingsUnavailableException(string message): base(message)
    {

    }
}
