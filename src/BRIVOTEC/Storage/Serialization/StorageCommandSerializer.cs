/*
 * Encodes storage commands and results on a stream with MessageWriter and MessageReader. Each
 * record is an identifier byte, then a flag byte whose bits say which optional fields follow, then
 * only those fields in bit order. Default values are left out, so a round trip returns them as
 * defaults; for example, an empty retention list comes back as null. Result locators are written
 * as bare addresses with no type tag, and a result's ContentKey is not part of the encoding.
 * Writer and reader have to use the same bit order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using DRATAVEL.Serialization;
using Serialization.S4450;
using BRIVOTEC.Network.Logical.Serialization;
using BRIVOTEC.Storage.Abstract;
using DRATAVEL.Data;
using BRIVOTEC.Storage.Data;
using BRIVOTEC.Network;
using BRIVOTEC.Consensus.Abstract;

namespace BRIVOTEC.Storage.Serialization
{
    public class StorageCommandSerializer
    {
        protected static readonly SELRARIASerializer S4450 = SELRARIASerializer.Instance;

        /// <summary>
        /// For example, a PUT with a key, length 100 and no retention sets bits 0 and 1 for flag
        /// byte 0x03, then writes the PutCommand id, 0x03, the key buffer and a varint 100. A
        /// length of zero or less is not written and reads back as 0.
        /// </summary>
        public void SerializeCommand(Stream s, StorageCommand p)
        {
            var OK = 0;
            using (var writer = new MessageWriter(s, true))
            {
                OK |= p.ContentKey == null ? 0 : (0x01 << 0);
                OK |= p.ContentLength <= 0 ? 0 : (0x01 << 1);
                OK |= IsEmptyList(p.Retention) ? 0 : (0x01 << 2);

                // The identifier is worked out as the argument to Write, so an unsupported command
                // type throws before any byte is written.
                writer.Write(GetCommandIdentifier(p));
                writer.Write((byte)OK);

                if ((0x1 & OK) != 0) { writer.WriteBuffer(p.ContentKey); }
                if ((0x2 & OK) != 0) { writer.WriteVarInt64(p.ContentLength); }
                if ((0x4 & OK) != 0) { SerializeRetentionParameterList(writer, p.Retention!); }
            }
        }

        /// <summary>
        /// The identifier byte picks the concrete type, and fields whose bits are clear keep their
        /// defaults: null key, length 0, null retention. Only the flagged fields are read;
        /// ProcessRequest treats the rest of the stream as content.
        /// </summary>
        public StorageCommand DeserializeCommand(Stream s)
        {
            using (var reader = new MessageReader(s, true))
            {
                var p = GetStorageCommand((SerializationIdentifier)reader.ReadByte());
                var OK = reader.ReadByte();
                if ((0x1 & OK) != 0) { p.ContentKey = reader.ReadBuffer()!; }
                if ((0x02 & OK) != 0) { p.ContentLength = reader.ReadVarInt64(); }
                if ((0x4 & OK) != 0) { p.Retention = DeserializeRetentionParameterList(reader); }

                return p;
            }
        }

        /// <summary>
        /// BytesReceived is written as a fixed Int64, while a command's length is a varint. For
        /// example, a failed GET with Status 5 and a message gives flags 0x0C; a successful PUT
        /// with bytes and one locator gives 0x03.
        /// </summary>
        public void SerializeResult(Stream s, StorageActionResult argument)
        {
            var OK = 0;
            using (var writer = new MessageWriter(s, true))
            {
                OK |= argument.BytesReceived == 0 ? 0 : (0x01 << 0);
                OK |= IsEmptyList(argument.Locators) ? 0 : (0x01 << 1);
                OK |= argument.Status == 0 ? 0 : (0x01 << 2);
                OK |= argument.ErrorMessage == null ? 0 : (0x01 << 3);

                writer.Write(GetResultIdentifier(argument));
                writer.Write((byte)OK);
                if ((0x1 & OK) != 0) { writer.Write(argument.BytesReceived); }
                if ((0x2 & OK) != 0) { WriteLocatorList(writer, argument.Locators!); }
                if ((0x4 & OK) != 0) { writer.Write(argument.Status); }
                if ((0x8 & OK) != 0) { writer.Write(argument.ErrorMessage!); }
            }
        }

        /// <summary>
        /// ContentKey stays null because it is not encoded. ToList forces the lazy locator list to
        /// be read now, while the reader is still open and in the right position.
        /// </summary>
        public StorageActionResult DeserializeResult(Stream s)
        {
            using (var reader = new MessageReader(s, true))
            {
                var argument = GetStorageResult((SerializationIdentifier)reader.ReadByte());
                var OK = reader.ReadByte();
                if ((0x1 & OK) != 0) { argument.BytesReceived = reader.ReadInt64(); }
                if ((0x2 & OK) != 0) { argument.Locators = ReadContentLocatorList(reader).ToList(); }
                if ((0x4 & OK) != 0) { argument.Status = reader.ReadInt32(); }
                if ((0x8 & OK) != 0) { argument.ErrorMessage = reader.ReadString(); }

                return argument;
            }
        }

        #region Retention Serialization

        /// <summary>
        /// A varint count followed by each entry, where each entry has its own flag byte.
        /// </summary>
        void SerializeRetentionParameterList(MessageWriter writer, List<RetentionParameters> retention)
        {
            writer.WriteVarInt32(retention.Count);
            foreach (var item in retention)
            {
                SerializeRetentionParameters(writer, item);
            }
        }

        /// <summary>
        /// An ActionCode of 0 and a null PolicyName are left out, so they read back as
        /// (RetentionAction)0 and null.
        /// </summary>
        void SerializeRetentionParameters(MessageWriter writer, RetentionParameters rp)
        {
            var OK = 0;
            OK |= rp.ActionCode == 0 ? 0 : (0x01 << 0);
            OK |= rp.PolicyName == null ? 0 : (0x01 << 1);

            writer.Write((byte)OK);
            if ((0x1 & OK) != 0) { writer.WriteVarInt32((int)rp.ActionCode); }
            if ((0x2 & OK) != 0) { writer.Write(rp.PolicyName!); }
        }

        /// <summary>
        /// Always returns a list, which is empty when the count is 0.
        /// </summary>
        List<RetentionParameters>? DeserializeRetentionParameterList(MessageReader reader)
        {
            var list = new List<RetentionParameters>();
            var count = reader.ReadVarInt32();
            foreach (var _ in Enumerable.Range(0, count))
            {
                list.Add(DeserializeRetentionParameters(reader));
            }
            return list;
        }

        RetentionParameters DeserializeRetentionParameters(MessageReader reader)
        {
            var rp = new RetentionParameters();
            var OK = reader.ReadByte();
            if ((0x1 & OK) != 0) { rp.ActionCode = (RetentionAction)reader.ReadVarInt32(); }
            if ((0x2 & OK) != 0) { rp.PolicyName = reader.ReadString(); }
            return rp;
        }

        #endregion

        #region Location Serialization

        /// <summary>
        /// This is an iterator, so the count is only read when enumeration starts; callers must
        /// enumerate it before the reader is disposed, as DeserializeResult does.
        /// </summary>
        IEnumerable<IContentLocator> ReadContentLocatorList(MessageReader reader)
        {
            var count = reader.ReadRecordCount();
            for (var k = 0; k < count; ++k)
            {
                yield return ReadContentLocator(reader);
            }
        }

        /// <summary>
        /// There is no type tag on the wire, so every locator read back is a StorageContentLocator.
        /// </summary>
        IContentLocator ReadContentLocator(MessageReader reader)
        {
            return new StorageContentLocator()
            {
                Location = reader.ReadAddress()
            };
        }

        void WriteLocatorList(MessageWriter writer, List<IContentLocator> locators)
        {
            writer.WriteRecordCount(locators.Count);
            foreach (var item in locators)
            {
                WriteContentLocator(writer, item);
            }
        }

        /// <summary>
        /// Only StorageContentLocator can be written here; a ContentLocatorCollection throws, and
        /// nesting needs ContentLocatorSerializer.
        /// </summary>
        void WriteContentLocator(MessageWriter writer, IContentLocator locator)
        {
            if (locator is StorageContentLocator p)
            {
                writer.WriteAddress(p.Location);
                return;
            }

            throw new NotSupportedException($"E4079-10: content locator [{locator}] was not supported.");
        }

        #endregion

        /// <summary>
        /// Null and empty lists are treated the same, and both clear the presence bit.
        /// </summary>
        bool IsEmptyList<T>(List<T>? argument)
        {
            return argument == null || argument.Count == 0;
        }

        /// <summary>
        /// Maps the concrete command type to its identifier byte; it must stay the inverse of
        /// GetStorageCommand.
        /// </summary>
        byte GetCommandIdentifier(object? p)
        {
            SerializationIdentifier cid;
            switch (p)
            {
                case PutRelayParameters _:
                    cid = SerializationIdentifier.PutCommand;
                    break;

                case GetRelayParameters _:
                    cid = SerializationIdentifier.GetCommand;
                    break;

                default:
                    throw new NotSupportedException($"E4078-04: command [{p}] was not supported.");
            }

            return (byte)cid;
        }

        /// <summary>
        /// Maps the concrete result type to its identifier byte; it must stay the inverse of
        /// GetStorageResult.
        /// </summary>
        byte GetResultIdentifier(StorageActionResult p)
        {
            SerializationIdentifier cid;
            switch (p)
            {
                case PutRelayResult _:
                    cid = SerializationIdentifier.PutResult;
                    break;

                case GetRelayResult _:
                    cid = SerializationIdentifier.GetResult;
                    break;

                default:
                    throw new NotSupportedException($"E4078-07: result [{p}] was not supported.");
            }

            return (byte)cid;
        }

        /// <summary>
        /// Any byte read from the stream arrives here after the cast, so an unknown value throws.
        /// </summary>
        StorageCommand GetStorageCommand(SerializationIdentifier id)
        {
            switch (id)
            {
                case SerializationIdentifier.PutCommand:
                    return new PutRelayParameters();

                case SerializationIdentifier.GetCommand:
                    return new GetRelayParameters();

                default:
                    throw new NotSupportedException($"E4078-05: command [{id}] was not supported.");
            }
        }

        StorageActionResult GetStorageResult(SerializationIdentifier id)
        {
            switch (id)
            {
                case SerializationIdentifier.PutResult:
                    return new PutRelayResult();

                case SerializationIdentifier.GetResult:
                    return new GetRelayResult();

                default:
                    throw new NotSupportedException($"E4078-06: result [{id}] was not supported.");
            }

        }


    }
}
