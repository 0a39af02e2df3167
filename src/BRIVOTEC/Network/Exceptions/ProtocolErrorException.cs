/*
 * Assembly-internal exception for protocol errors, carrying only a message text.
 */
using System;

namespace BRIVOTEC.Network.Exceptions;
class ProtocolErrorException : Exception
{
    public ProtocolErrorException(string message) : base(message)
    {
    }
}
