/*
 * Assembly-internal exception for an incomplete buffer, carrying only a message text.
 */
using System;

namespace BRIVOTEC.Network.Exceptions;

    class BufferIncompleteException : Exception

{
    public BufferIncompleteException(string message) : base(message)
    {

    }
}
