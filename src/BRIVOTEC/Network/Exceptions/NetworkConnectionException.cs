/*
 * Exception for network connection failures, constructible with or without a message.
 */
using System;

namespace BRIVOTEC.Network.Exceptions;

public class NetworkConnectionException : Exception
{
    public NetworkConnectionException()
    {

    }

    public NetworkConnectionException(string message): base(message)
    {
    }
}
