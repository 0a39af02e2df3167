/*
 * Exception for service name errors, carrying only a message text.
 */
using System;

namespace BRIVOTEC.Network.Exceptions;

public class ServiceNameException: Exception
{
    public ServiceNameException(string message): base(message)
    {
    }
}
