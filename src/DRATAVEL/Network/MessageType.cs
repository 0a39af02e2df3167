using System;

namespace DRATAVEL.Network
{
    /// <summary>
    /// Relay message type IDs of the CUBE.NET client requests that the consensus node receives
    /// (the same numbers as BRIVOTEC.Network.MessageKind).
    /// </summary>
    public enum MessageType : ushort
    {
        /// <summary>
        /// A storage command (GET of content by key), handled as a storage message.
        /// </summary>
        GetCommand = 0x53,
        /// <summary>
        /// A client authentication request.
        /// </summary>
        AuthenticateRequest = 0x55
    }
}
