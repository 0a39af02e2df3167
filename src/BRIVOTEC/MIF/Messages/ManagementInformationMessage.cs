/*
 * Network message carrying an optional content object and an optional error text. ToString shows Q
 * or R, sender and recipient.
 */
using System;

namespace BRIVOTEC.MIF.Messages
{
    using BRIVOTEC.Network;
    using BRIVOTEC.Network.Logical.Data;

    using Common;

    public class ManagementInformationMessage : Message
    {
        /// <summary>
        /// Type number under which MIMessageSerializer registers and dispatches this message.
        /// </summary>
        public const UInt16 TypeID = 0x105; // 261

        public object? Content;
        public string? ErrorMessage;

        public override string ToString()
        {
            return $"MIF-{(this.IsRequest ? "Q" : "R")}({this.Sender?.ToString()},{this.Recipient?.ToString()})";
        }
    }
}
