/*
 * Assembly-internal exception for an unavailable connector, carrying only a message.
 */
using System;

namespace BRIVOTEC.Network.Exceptions;

        class ConnectorUnavailableException: Exception

{
    public ConnectorUnavailableException(string message): base(message)
    {
    }
}
