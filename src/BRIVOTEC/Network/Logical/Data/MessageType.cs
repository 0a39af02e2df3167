/*
 * Wraps a 16-bit message type ID that can also be viewed as a MessageKind; it prints ID 0x0100 as
 * "MT(0x0100)".
 */
using System;

namespace BRIVOTEC.Network.Logical.Data;

    public class MessageType
    {
        public ushort TypeID;

        public MessageKind Kind
        {
            get { return (MessageKind)TypeID; }
        }

        /// <summary>
        /// Returns a new instance with ID zero on every access, so a caller can change it without
        /// affecting other callers.
        /// </summary>
        public static MessageType Bare
        {
            get { return new MessageType() { TypeID = 0x0000 }; }
        }

        public MessageType()
        {
        }

        public MessageType(UInt16 typeid)
        {
            this.TypeID = typeid;
        }

        public MessageType(MessageKind kind)
        {
            TypeID = (ushort)kind;
        }

        public override string ToString()
        {
            return "MT(0x" + this.TypeID.ToString("X4") + ")";
        }
    }
