/*
 * Assembly-internal exception for a disallowed network broadcast, carrying only a message.
 */
using System;

namespace BRIVOTEC.Network.Exceptions;
class NetworkBroadcastNotAllowedException: Exception
{
    public NetworkBroadcastNotAllowedException(string message): base(message)
    {
    }
}
