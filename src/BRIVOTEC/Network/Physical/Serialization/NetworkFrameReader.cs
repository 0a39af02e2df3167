/*
 * Reads the binary forms that NetworkFrameWriter produces, built on BinaryReader's primitives.
 * Counts and metrics are 16-bit values, buffers and string lists have 7-bit encoded lengths,
 * timestamps are UTC ticks, and addresses are a format byte followed by data for that format.
 * ReadControlElement dispatches on a 16-bit identifier to a reader for each element type. Several
 * elements carry a flags byte whose bits mark which optional fields follow, in ascending bit
 * order. The layout has no other field tags, so every read must follow the writer's field order
 * exactly.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;

using BRIVOTEC.Network.Exceptions;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Physical.Elements;
using BRIVOTEC.Network.Routing;
using BRIVOTEC.Security;
using BRIVOTEC.Security.Data;
using BRIVOTEC.Network.Logical.Data;

namespace BRIVOTEC.Network.Physical.Serialization
{
    public class NetworkFrameReader : BinaryReader
    {
        public NetworkFrameReader(Stream input, Encoding encoding, bool leaveOpen)
            : base(input, encoding, leaveOpen) { }

        public NetworkFrameReader(System.IO.Stream input, bool leaveOpen = false)
            : base(input, Encoding.UTF8, leaveOpen) { }

        /// <summary>
        /// The Binary format rebuilds the address from its stored bytes. NameAndKey reads a key
        /// format byte, the key bytes and a network name, then derives the address from the name
        /// and the key. Any other format byte throws NotSupportedException.
        /// </summary>
        public NetworkAddress ReadAddress()
        {
            NetworkAddress address;
            var format = (NetworkAddressFormat)ReadByte();
            switch (format)
            {
                case NetworkAddressFormat.Binary:
                    address = NetworkAddressManager.LoadAddress(ReadBuffer());
                    break;
                case NetworkAddressFormat.NameAndKey:
                    var publickeyformat = (CubeNetKeyFormat)ReadByte();
                    var publickeydata = ReadBuffer();
                    var networkName = ReadString();
                    var publickey = new RawPublicKeyInfo(publickeydata, publickeyformat);
                    address = NetworkAddressManager.ComputeAddress(networkName, publickey);
                    break;
                default:
                    throw new NotSupportedException($"E5249-07: network address serialization format {format} was not supported.");
            }
            return address;
        }

        /// <summary>
        /// This is lazy: the 16-bit count (at most 65535) is read only when enumeration starts, and
        /// each address is read as the sequence is walked. The caller must enumerate it fully
        /// before reading whatever follows.
        /// </summary>
        public IEnumerable<NetworkAddress> ReadAddressList()
        {
            int count = ReadRecordCount();
            foreach (var i in Enumerable.Range(0, count))
                yield return ReadAddress();
        }

        public FrameBitmap ReadBitmap()
        {
            return (FrameBitmap)ReadUInt16();
        }

        public byte[] ReadBuffer()
        {
            var len = Read7BitEncodedInt();
            if (len < 0)
                throw new InvalidDataException($"binary buffer length {len} is invalid.");
            // On a seekable stream the claimed length is checked against the remaining bytes
            // before ReadBytes allocates for it. For example, with 10 bytes left and len 50, this
            // throws at once.
            if (BaseStream.CanSeek)
            {
                long available = BaseStream.Length - BaseStream.Position;
                if (available < len)
                    throw new BufferIncompleteException($"E3969-07: binary buffer incomplete ({available},{len}).");
            }
            // A non-seekable stream has no Length, so its bytes are gathered in chunks instead.
            var buffer = BaseStream.CanSeek ? ReadBytes(len) : ReadBytesInChunks(len);
            // ReadBytes returns fewer bytes when the stream ends, so a short result is reported as
            // incomplete instead of being returned.
            if (buffer.Length < len)
                throw new BufferIncompleteException($"E3969-07: binary buffer incomplete ({buffer.Length},{len}).");
            return buffer;
        }

        /// <summary>
        /// Grows the result only as bytes arrive, at most 81920 per step, so a large claimed length
        /// costs no allocation up front. For len 200000, the reads ask for 81920, 81920, then
        /// 38160. A chunk shorter than requested means the stream ended, and the loop stops with a
        /// result shorter than len.
        /// </summary>
        private byte[] ReadBytesInChunks(int len)
        {
            using (var ms = new MemoryStream())
            {
                while (ms.Length < len)
                {
                    var want = (int)Math.Min(len - ms.Length, 81920);
                    var chunk = ReadBytes(want);
                    ms.Write(chunk, 0, chunk.Length);
                    if (chunk.Length < want)
                        break;
                }
                return ms.ToArray();
            }
        }

        public ControlElementIdentifier ReadCEI()
        {
            return (ControlElementIdentifier)ReadUInt16();
        }

        public MessageType ReadMessageType()
        {
            return new MessageType { TypeID = ReadUInt16() };
        }

        public int ReadMetric()
        {
            return ReadUInt16();
        }

        public int ReadRecordCount()
        {
            return ReadUInt16();
        }

        /// <summary>
        /// The result is always marked Utc, however the DateTime given to WriteTimestamp was
        /// marked.
        /// </summary>
        public DateTime ReadTimestamp()
        {
            return new DateTime(ReadInt64(), DateTimeKind.Utc);
        }

        /// <summary>
        /// This is lazy, with a 7-bit encoded count. A count of zero or less yields no strings.
        /// </summary>
        public IEnumerable<string> ReadStringList()
        {
            int count = Read7BitEncodedInt();
            while (0 < count--) yield return ReadString();
        }

        /// <summary>
        /// Reads a 16-bit identifier, then that element's body. A DataAck body is a single UInt16,
        /// and an unknown identifier throws NotSupportedException.
        /// </summary>
        public object ReadControlElement()
        {
            object arg = null;
            var cei = ReadCEI();
            switch (cei)
            {
                case ControlElementIdentifier.AdapterData:
                    arg = ReadAdapterData();
                    break;
                case ControlElementIdentifier.RoutingData:
                    arg = ReadRoutingData();
                    break;
                case ControlElementIdentifier.RoutingAck:
                    arg = ReadRoutingAck();
                    break;
                case ControlElementIdentifier.RelayMessage:
                    arg = ReadRelayMessage();
                    break;
                case ControlElementIdentifier.DataAck:
                    arg = new DataAck(ReadUInt16());
                    break;
                default:
                    throw new NotSupportedException($"E3965-21: control element {cei} was not supported.");
            }
            return arg;
        }

        /// <summary>
        /// Reads a flags byte, of which only bit 1 is used and sets More. Then comes a 16-bit rule
        /// count, and each rule is a timestamp, an address and a metric, in that order.
        /// </summary>
        RoutingData ReadRoutingData()
        {
            int count;
            byte flags;
            var y = new RoutingData();
            var rt = new List<RoutingRule>();
            flags    = ReadByte();
            count    = ReadRecordCount();
            for(int i = 0;i < count;i++)
            {
                var rule = new RoutingRule();
                rule.Timestamp = ReadTimestamp();
                rule.Destination = ReadAddress();
                rule.Metric = ReadMetric();
                rt.Add(rule);
            }
            y.Rules = rt.ToArray();
            y.More = (1 & flags) != 0;
            return y;
        }

        RoutingAck ReadRoutingAck()
        {
            return new RoutingAck()
            {
                TimestampCommited = ReadTimestamp()
            };
        }

        /// <summary>
        /// Bit 1 of the flags means a string list follows. ToList forces the lazy list, so its
        /// strings are read here, before any later bytes.
        /// </summary>
        public AdapterData ReadAdapterData()
        {
            int flags;
            var data = new AdapterData();
            data.AdapterAddress  = ReadAddress();
            flags = ReadByte();
            if ((flags & 1) != 0)
                data.PhysicalEndpoints = ReadStringList().ToList();
            return data;
        }

        /// <summary>
        /// Flag bits 1, 2, 4, 8 and 16 mark hop, request timestamp, session, setup data and
        /// authentication data, read in that order. Hop is incremented after reading, so a message
        /// written with Hop 0 (bit 1 clear, no hop byte) comes back with Hop 1.
        /// </summary>
        RelayMessage ReadRelayMessage()
        {
            int flags;
            var message     = new RelayMessage(null);
            message.Sender  = ReadAddress();
            message.Recipient = ReadAddress();
            message.Timestamp = ReadTimestamp();
            message.Type = ReadMessageType();
            flags  = ReadByte();
            if ((flags & 1) != 0)
                message.Hop = ReadByte();
            if ((flags & 2) != 0)
                message.RequestTimestamp = ReadTimestamp();
            if ((flags & 4) != 0)
                message.Session = ReadInt64();
            if ((flags & 8) != 0)
                message.Setup = ReadRelaySetupData();
            if ((flags & 16) != 0)
                message.AuthenticationData = ReadBuffer();
            message.Hop++;
            return message;
        }

        /// <summary>
        /// Bit 1 marks a network destination string and bit 2 an access token buffer. Fields whose
        /// bit is clear are left unassigned.
        /// </summary>
        RelaySetupData ReadRelaySetupData()
        {
            int  flags = ReadByte();
            var setup = new RelaySetupData();
            if ((flags & 1) != 0)
                setup.NetworkDestination = ReadString();
            if ((flags & 2) != 0)
                setup.AccessToken = ReadBuffer();
            return setup;
        }
    }
}
