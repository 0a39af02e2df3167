/*
 * Assembly-internal exception for a connector loopback, carrying only a message.
 */
using System;

namespace BRIVOTEC.Network.Exceptions;
class ConnectorLoopbackException : Exception
{
    public ConnectorLoopbackException(string message) : base(message)
    {
    }
}
