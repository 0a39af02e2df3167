/*
 * Declares an attribute that keeps the token strings given to its constructor, in the order
 * passed, for reading back through Tokens.
 */
using System;

using Common;
using Common.Stateful;

using BRIVOTEC.Network.Sockets;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network;
using BRIVOTEC.Utilities;
using System.Collections.Concurrent;
using Presentation;

namespace BRIVOTEC.Utilities
{
    class AdapterCommandAttribute : Attribute
    {
        public string[] Tokens { get; }
        public AdapterCommandAttribute(params string[] tokens)
        {
            Tokens = tokens;
        }
    }
}
