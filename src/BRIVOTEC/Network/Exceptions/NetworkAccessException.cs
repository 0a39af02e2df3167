/*
 * AggregateException that groups inner exceptions under one message for network access failures;
 * it can also be constructed empty.
 */
using System;
using System.Collections.Generic;

namespace BRIVOTEC.Network.Exceptions;

public class NetworkAccessException: AggregateException
{
    public NetworkAccessException()
    {

    }

    public NetworkAccessException(string message, IEnumerable<Exception> innerExceptions): base(message,innerExceptions)
    {

    }
}
