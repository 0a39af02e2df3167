/*
 * Assembly-internal exception for an unknown network address, carrying only a message.
 */
using System;

namespace BRIVOTEC.Network.Exceptions;

        class NetworkAddressUnknownException: Exception
        {
            public NetworkAddressUnknownException(string message): base(message)
            {
            }
        }
