/*
 * Exception for a closed connection, carrying only a message text.
 */
using System;

namespace BRIVOTEC.Network.Exceptions;

public class ConnectionClosedException: Exception
{
    public ConnectionClosedException(string message): base(message)
    {
    }
}
