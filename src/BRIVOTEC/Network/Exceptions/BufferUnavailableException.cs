/*
 * Assembly-internal exception for an unavailable buffer, carrying only a message text.
 */
using System;

namespace BRIVOTEC.Network.Exceptions;

        class BufferUnavailableException : Exception
        {
            public BufferUnavailableException(string message): base(message)
            {

            }
        }
