/*
 * Exception for a missing required network address, carrying only a message.
 */
using System;

namespace BRIVOTEC.Network.Exceptions;

public class NetworkAddressRequiredException: Exception
{
    public NetworkAddressRequiredException(string message): base(message)
    {
    }
}
