/*
 * Exception for a failed service lookup, carrying only a message.
 */
using System;

namespace BRIVOTEC.Network.Exceptions;

public class ServiceLookupException: Exception
{
    public ServiceLookupException(string message): base(message)
    {
    }
}
