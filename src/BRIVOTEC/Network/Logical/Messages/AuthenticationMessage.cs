/*
 * Network message for the authentication exchange. It carries an action, a certificate, a session
 * ID, a status, nonce and authentication-data bytes, and a protocol-kind object. ToString shows
 * sender, recipient, request or response, and the action.
 */
using System;
using System.Security.Cryptography;

namespace BRIVOTEC.Network.Logical.Messages
{
    using BRIVOTEC.Network.Logical.Data;
    using Common;
    using BRIVOTEC.Security.Data;
    using BRIVOTEC.Utilities;
    using global::MIF;

    public class AuthenticationMessage : Message
    {
        /// <summary>
        /// Type number that tells this message apart from the management message type 0x105.
        /// </summary>
        public const UInt16 TypeID = 0x104; // 260

        #region >-------------------------- protocol

        public AuthenticationAction Action;

        #endregion

        #region status

        public Certificate Certificate;

        public Int64 SessionID;

        public AuthenticationStatus Status;

        public byte[] Nonce;

        public byte[] AuthData;

        public object ProtocolKind;
        #endregion

        public override string ToString()
        {
            return $"AUTH({this.Sender?.ToString()},{this.Recipient?.ToString()},{(this.IsRequest ? "Q" : "R")},{this.Action})";
        }
    }
}
