/*
 * Converts consensus messages to and from a binary form on a MessageWriter or MessageReader.
 * Serialize writes a shared protocol header, holding a version, a flags word and an optional
 * access token, then picks a per-message body writer by the message's runtime type. Deserialize
 * reads the same header, then picks the body reader from the numeric type ID supplied by the
 * caller, not from anything in the stream. Most bodies begin with a flags byte or ushort whose
 * bits say which optional fields follow, and each reader must test those bits in the same order
 * the writer set them. Nested attachment and query payloads are delegated to a SELRARIASerializer,
 * master lists to a MasterListSerializer, and service endpoints to a NetworkMessageSerializer.
 */
using System.Collections.Generic;
using System.Linq;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Data.Persistent;
using BRIVOTEC.Consensus.Factory;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Consensus.Messages.Abstract;
using BRIVOTEC.Network;
using MessageKind = BRIVOTEC.Network.MessageKind;
using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Serialization;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Security.Data;
using DRATAVEL.Data;
using DRATAVEL.Exceptions;
using DRATAVEL.Serialization;
using Serialization.S4450;

namespace BRIVOTEC.Consensus.Serialization
{
    public class ContingentMessageSerializer : IMessageSerializer
    {
        /// <summary>
        /// Shared serializer for attachment, attach-result and query-parameter payloads, which are
        /// embedded inline in the message stream.
        /// </summary>
        protected static readonly SELRARIASerializer S4450 = new SELRARIASerializer();
        /// <summary>
        /// Master lists are serialized into a standalone byte array by this instance, then wrapped
        /// as a single buffer by SerializeMasterList.
        /// </summary>
        internal static readonly MasterListSerializer S4061 = new MasterListSerializer();

        /// <summary>
        /// Used only to write and read the ServiceEndpointDescriptor of each quota promise.
        /// </summary>
        protected static readonly NetworkMessageSerializer S4781 = new NetworkMessageSerializer();

        /// <summary>
        /// Fixed byte length of one key inside a key list; DeserializeKeyList reads exactly this
        /// many bytes per key because that list carries no per-key length.
        /// </summary>
        private const int ConsensusKeySize = 32;

        /// <summary>
        /// Written as the first ushort of every message header; DeserializeProtocolHeader reads it
        /// back, but Deserialize uses only the access token from the header.
        /// </summary>
        public ushort ProtocolVersionCurrent => 5205;

        public ContingentMessageSerializer()
        {
        }


        /// <summary>
        /// The header goes first for every message type, so the reader can always consume it before
        /// it knows anything about the body.
        /// </summary>
        public void Serialize(MessageWriter writer, Message message)
        {
            SerializeProtocolHeader(writer, message);

            // Cases are tested from top to bottom, so a message that matches more than one listed
            // type gets the body of the first case it matches.
            switch (message)
            {
                case StatusMessage status:
                    SerializeStatus(writer, status);
                    return;
                case CertificateMessage cert:
                    SerializeCertificateMessage(writer, cert);
                    return;
                case FailureMessage failure:
                    SerializeFailure(writer, failure);
                    return;
                case InsertRequest insert:
                    SerializeInsert(writer, insert);
                    return;
                case AttachMessage radical:
                    SerializeAttach(writer, radical);
                    return;
                case QueryMessage query:
                    SerializeQuery(writer, query);
                    return;
                case MasterMessage master:
                    SerializeMaster(writer, master);
                    return;
                case QuotaControlMessage quota:
                    SerializeQuota(writer, quota);
                    return;
                case SynchronizeMessage sync:
                    SerializeSynchronize(writer, sync);
                    return;
                case CongregateMessage congregate:
                    SerializeCongregate(writer, congregate);
                    return;
                case SubscribeMessage subsc:
                    SerializeSubscribe(writer, subsc);
                    return;
                case NotificationMessage noty:
                    SerializeNotification(writer, noty);
                    return;
                default:
                    // Any message type not listed here is rejected before a body is written, but
                    // the header has already gone to the writer by then.
                    throw new System.NotSupportedException("E4058-17: CUBE consensus message ["+message+"] not serializable.");
            }
        }

        /// <summary>
        /// The body reader is chosen from type.TypeID cast to MessageKind, so the caller must pass
        /// the same type that was used when the message was sent; a mismatch makes the wrong body
        /// reader consume the bytes.
        /// </summary>
        public Message Deserialize(MessageType type, MessageReader reader)
        {
            var messageType = (MessageKind) type.TypeID;
            Message message;
            // The header must be read before the switch because it precedes every body in the
            // stream.
            var protocol = DeserializeProtocolHeader(reader);
            switch (messageType)
            {
                case MessageKind.StatusMessage:
                    message = DeserializeStatus(reader);
                    break;
                case MessageKind.CertificateMessage:
                    message = DeserializeCertificateMessage(reader);
                    break;
                case MessageKind.FailureMessage:
                    message = DeserializeFailure(reader);
                    break;
                case MessageKind.Insert:
                    message = DeserializeInsert(reader);
                    break;
                case MessageKind.ATTACH:
                    message = DeserializeAttach(reader);
                    break;
                case MessageKind.QUERY:
                    message = DeserializeQuery(reader);
                    break;
                case MessageKind.Master:
                    message = DeserializeMaster(reader);
                    break;
                case MessageKind.Quota:
                    message = DeserializeQuota(reader);
                    break;
                case MessageKind.Synchronize:
                    message = DeserializeSynchronize(reader);
                    break;
                case MessageKind.Congregate:
                    message = DeserializeCongregate(reader);
                    break;
                case MessageKind.SUBSCRIBE:
                    message = DeserializeSubscribe(reader);
                    break;
                case MessageKind.NOTIFY:
                    message = DeserializeNotification(reader);
                    break;
                default:
                    throw new System.NotSupportedException("E4058-18: consensus message [" + messageType.ToString() + "] was not serializable.");
            }

            // A token already set on the message wins; otherwise the header token is copied in.
            // The body readers shown never set AccessToken themselves, so in practice this is how
            // the token reaches a deserialized ContingentMessage.
            if (message is ContingentMessage contmsg)
            {
                contmsg.AccessToken = contmsg.AccessToken ?? protocol.AccessToken;
            }

            return message;
        }


        /// <summary>
        /// In-memory form of the header that precedes every message body.
        /// </summary>
        private class ProtocolHeader
        {
            public ushort Version;
            public byte[] AccessToken;
        }

        /// <summary>
        /// Layout: ushort version, ushort flags, then the token buffer only when flag bit 0x01 is
        /// set.
        /// </summary>
        private void SerializeProtocolHeader(MessageWriter writer, Message message)
        {
            int flags = 0;
            var protocol = new ProtocolHeader();
            protocol.Version = ProtocolVersionCurrent;
            // A RelayMessage's Setup token is tried first, and only if it is null is the message's
            // own ContingentMessage token used; if both are null, no token is written.
            protocol.AccessToken = (message as RelayMessage)?.Setup?.AccessToken ?? (message as ContingentMessage)?.AccessToken;
            flags |= protocol.AccessToken != null ? 0x01 : 0x00;

            writer.Write(protocol.Version);
            writer.Write((ushort) flags);
            if ((0x01 & flags) != 0)
            {
                writer.WriteBuffer(protocol.AccessToken);
            }
        }

        /// <summary>
        /// Mirrors SerializeProtocolHeader; a header without bit 0x01 yields a null AccessToken.
        /// </summary>
        private ProtocolHeader DeserializeProtocolHeader(MessageReader reader)
        {
            var protocol = new ProtocolHeader {Version = reader.ReadUInt16()};
            var flags = (int) reader.ReadUInt16();
            protocol.AccessToken = (0x01 & flags) != 0 ? reader.ReadBuffer() : null;
            return protocol;
        }

        /// <summary>
        /// Layout: flags byte, intent byte, then each optional field in bit order. Bit 0x01 is not
        /// used here, and Intent is always written.
        /// </summary>
        private void SerializeStatus(MessageWriter writer, StatusMessage status)
        {
            int flags = 0;

            flags |= status.Routing != null ? 0x02 : 0x00;
            // A LastRTS equal to default(DateTime) is treated as absent, so that exact value can't
            // be sent; the reader then leaves the field at whatever a new StatusMessage holds.
            flags |= status.LastRTS != default(System.DateTime) ? 0x04 : 0x00;
            // The Initial state is omitted, and the state is otherwise written as a
            // variable-length int. For example, any other state value is cast to int and
            // varint-encoded after the timestamp.
            flags |= status.SenderNodeState != ContingentNodeState.Initial ? 0x08 : 0x00;
            flags |= status.SOCMID != null ? 0x10 : 0x00;
            flags |= status.Certificates != null ? 0x20 : 0x00;

            writer.Write((byte) flags);
            writer.Write((byte) status.Intent);
            if ((0x02 & flags) != 0)
            {
                SerializeRouting(writer, status.Routing);
            }

            if ((0x04 & flags) != 0)
            {
                writer.WriteTimestamp(status.LastRTS);
            }

            if ((0x08 & flags) != 0)
            {
                BinaryReaderWriterExtensions.WriteVarInt32(writer, (int) status.SenderNodeState);
            }

            if ((0x10 & flags) != 0)
            {
                writer.WriteBuffer(status.SOCMID);
            }

            if ((0x20 & flags) != 0)
            {
                SerializeCertificates(writer, status.Certificates);
            }
        }

        /// <summary>
        /// Reads fields in the same bit order as SerializeStatus; a field whose bit is clear keeps
        /// the value from the StatusMessage constructor.
        /// </summary>
        private Message DeserializeStatus(MessageReader reader)
        {
            int flags;
            var status = new StatusMessage();
            flags = reader.ReadByte();
            status.Intent = (StatusIntent) reader.ReadByte();
            if ((0x02 & flags) != 0)
            {
                status.Routing = DeserializeRouting(reader);
            }

            if ((0x04 & flags) != 0)
            {
                status.LastRTS = reader.ReadTimestamp();
            }

            if ((0x08 & flags) != 0)
            {
                status.SenderNodeState = (ContingentNodeState) BinaryReaderWriterExtensions.ReadVarInt32(reader);
            }

            if ((0x10 & flags) != 0)
            {
                status.SOCMID = reader.ReadBuffer();
            }

            if ((0x20 & flags) != 0)
            {
                status.Certificates = DeserializeCertificates(reader);
            }

            return status;
        }


        /// <summary>
        /// The certificate list is mandatory in this message, so no flags precede it.
        /// </summary>
        private Message DeserializeCertificateMessage(MessageReader reader)
        {
            var message = new CertificateMessage();
            message.Certificates = DeserializeCertificates(reader);

            return message;
        }

        private void SerializeCertificateMessage(MessageWriter writer, CertificateMessage certificate)
        {
            // A null Certificates array is written as an empty list, so the reader returns an
            // empty array, never null.
            SerializeCertificates(writer, certificate.Certificates ?? new CubeNetCertificate[0]);
        }

        /// <summary>
        /// Layout: flags byte, reason-code byte, then the reason text only when bit 0x01 is set.
        /// The ReasonCode value must fit in one byte.
        /// </summary>
        private void SerializeFailure(MessageWriter writer, FailureMessage failure)
        {
            int flags = 0;
            flags |= failure.ReasonText != null ? 0x01 : 0x00;
            writer.Write((byte) flags);
            writer.Write((byte) failure.ReasonCode);
            if ((0x01 & flags) != 0)
            {
                writer.Write(failure.ReasonText);
            }
        }

        /// <summary>
        /// A message with no text bit set comes back with ReasonText left unset.
        /// </summary>
        private FailureMessage DeserializeFailure(MessageReader reader)
        {
            int flags;
            var message = new FailureMessage();
            flags = reader.ReadByte();
            message.ReasonCode = (FailureReasonCode) reader.ReadByte();
            if ((0x01 & flags) != 0)
            {
                message.ReasonText = reader.ReadString();
            }

            return message;
        }

        /// <summary>
        /// Uses a ushort of flags: 0x01 key, 0x02 routing, 0x04 attachments, 0x08 waiter addresses,
        /// each written in that order when present.
        /// </summary>
        private void SerializeInsert(MessageWriter writer, InsertRequest insert)
        {
            int flags = 0;
            flags |= insert.Key != null ? 0x01 : 0x00;
            flags |= insert.Routing == null ? 0x00 : 0x02;
            flags |= insert.Attachments == null ? 0x00 : 0x04;
            flags |= insert.Waiters == null ? 0x00 : 0x08;

            writer.Write((ushort) flags);
            if ((0x01 & flags) != 0)
            {
                SerializeConsensusKey(writer, insert.Key);
            }

            if ((0x02 & flags) != 0)
            {
                SerializeRouting(writer, insert.Routing);
            }

            if ((0x04 & flags) != 0)
            {
                SerializeAttachParameters(writer, insert.Attachments);
            }

            if ((0x08 & flags) != 0)
            {
                SerializeAddressArray(writer, insert.Waiters);
            }
        }

        /// <summary>
        /// Mirrors SerializeInsert; the four optional fields are read only when their bit is set,
        /// in the order key, routing, attachments, waiters.
        /// </summary>
        private Message DeserializeInsert(MessageReader reader)
        {
            int flags = 0;
            var insert = new InsertRequest();
            flags = reader.ReadUInt16();
            if ((0x01 & flags) != 0)
            {
                insert.Key = DeserializeConsensusKey(reader);
            }

            if ((0x02 & flags) != 0)
            {
                insert.Routing = DeserializeRouting(reader);
            }

            if ((0x04 & flags) != 0)
            {
                insert.Attachments = DeserializeAttachParameters(reader);
            }

            if ((0x08 & flags) != 0)
            {
                insert.Waiters = DeserializeAddressArray(reader);
            }

            return insert;
        }

        /// <summary>
        /// Uses a ushort of flags: 0x01 key, 0x02 radicals as attach parameters, 0x04 results.
        /// </summary>
        private void SerializeAttach(MessageWriter writer, AttachMessage attach)
        {
            int flags = 0;
            flags |= attach.Key != null ? 0x01 : 0x00;
            flags |= attach.Radicals == null ? 0x00 : 0x02;
            flags |= attach.Results == null ? 0x00 : 0x04;

            writer.Write((ushort) flags);
            if ((0x01 & flags) != 0)
            {
                SerializeConsensusKey(writer, attach.Key);
            }

            if ((0x02 & flags) != 0)
            {
                SerializeAttachParameters(writer, attach.Radicals);
            }

            if ((0x04 & flags) != 0)
            {
                SerializeAttachResults(writer, attach.Results);
            }
        }

        /// <summary>
        /// Radicals and Results come back as lists, whatever collection type was used when sending.
        /// </summary>
        private Message DeserializeAttach(MessageReader reader)
        {
            int flags = 0;
            var attach = new AttachMessage();
            flags = reader.ReadUInt16();
            if ((0x01 & flags) != 0)
            {
                attach.Key = DeserializeConsensusKey(reader);
            }

            if ((0x02 & flags) != 0)
            {
                attach.Radicals = DeserializeAttachParameters(reader).ToList();
            }

            if ((0x04 & flags) != 0)
            {
                attach.Results = DeserializeAttachResults(reader).ToList();
            }

            return attach;
        }

        /// <summary>
        /// Uses a ushort of flags: 0x01 key, 0x02 query parameters, 0x04 attachments, which are
        /// encoded as attach results.
        /// </summary>
        private void SerializeQuery(MessageWriter writer, QueryMessage query)
        {
            int flags = 0;
            flags |= query.Key != null ? 0x01 : 0x00;
            flags |= query.Parameters == null ? 0x00 : 0x02;
            flags |= query.Attachments == null ? 0x00 : 0x04;

            writer.Write((ushort) flags);
            if ((0x01 & flags) != 0)
            {
                SerializeConsensusKey(writer, query.Key);
            }

            if ((0x02 & flags) != 0)
            {
                SerializeQueryParameters(writer, query.Parameters);
            }

            if ((0x04 & flags) != 0)
            {
                SerializeAttachResults(writer, query.Attachments);
            }
        }

        /// <summary>
        /// Attachments are read with the attach-result reader, matching how SerializeQuery wrote
        /// them.
        /// </summary>
        private Message DeserializeQuery(MessageReader reader)
        {
            int flags = 0;
            var query = new QueryMessage();
            flags = reader.ReadUInt16();
            if ((0x01 & flags) != 0)
            {
                query.Key = DeserializeConsensusKey(reader);
            }

            if ((0x02 & flags) != 0)
            {
                query.Parameters = DeserializeQueryParameters(reader);
            }

            if ((0x04 & flags) != 0)
            {
                query.Attachments = DeserializeAttachResults(reader).ToList();
            }

            return query;
        }

        /// <summary>
        /// Uses a ushort of flags: 0x01 key, 0x02 master list, 0x04 disposition byte, 0x08
        /// last-modified timestamp, 0x10 routing-vector list.
        /// </summary>
        private void SerializeMaster(MessageWriter writer, MasterMessage master)
        {
            int flags = 0;
            flags |= master.Key != null ? 0x01 : 0x00;
            flags |= master.List == null ? 0x00 : 0x02;
            // Disposition unspecified and a default LastModified are both treated as absent and
            // not sent.
            flags |= master.Disposition == MasterDisposition.unspecified ? 0x00 : 0x04;
            flags |= master.LastModified == default(System.DateTime) ? 0x00 : 0x08;
            flags |= master.Routing == null ? 0x00 : 0x10;

            writer.Write((ushort) flags);
            if ((0x01 & flags) != 0)
            {
                SerializeConsensusKey(writer, master.Key);
            }

            if ((0x02 & flags) != 0)
            {
                SerializeMasterList(writer, master.List);
            }

            if ((0x04 & flags) != 0)
            {
                writer.Write((byte) master.Disposition);
            }

            if ((0x08 & flags) != 0)
            {
                writer.WriteTimestamp(master.LastModified);
            }

            if ((0x10 & flags) != 0)
            {
                SerializeRoutingList(writer, master.Routing);
            }
        }

        /// <summary>
        /// Reads in bit order; Disposition is a single byte, so only values up to 255 round-trip.
        /// </summary>
        private Message DeserializeMaster(MessageReader reader)
        {
            int flags = 0;
            var master = new MasterMessage();
            flags = reader.ReadUInt16();
            if ((0x01 & flags) != 0)
            {
                master.Key = DeserializeConsensusKey(reader);
            }

            if ((0x02 & flags) != 0)
            {
                master.List = DeserializeMasterList(reader);
            }

            if ((0x04 & flags) != 0)
            {
                master.Disposition = (MasterDisposition) reader.ReadByte();
            }

            if ((0x08 & flags) != 0)
            {
                master.LastModified = reader.ReadTimestamp();
            }

            if ((0x10 & flags) != 0)
            {
                master.Routing = DeserializeRoutingList(reader);
            }

            return master;
        }

        /// <summary>
        /// Uses a flags byte: 0x01 action byte, 0x02 64-bit byte count, 0x04 promise list.
        /// </summary>
        private void SerializeQuota(MessageWriter writer, QuotaControlMessage quota)
        {
            int flags = 0;
            // QuotaStatus is omitted, and the reader then leaves Action at whatever a new
            // QuotaControlMessage holds. A BytesAffected of zero is likewise omitted.
            flags |= quota.Action != QuotaInquiryAction.QuotaStatus ? 0x01 : 0x00;
            flags |= quota.BytesAffected == 0 ? 0x00 : 0x02;
            flags |= quota.Promises == null ? 0x00 : 0x04;

            writer.Write((byte) flags);
            if ((0x01 & flags) != 0)
            {
                writer.Write((byte) quota.Action);
            }

            if ((0x02 & flags) != 0)
            {
                writer.Write(quota.BytesAffected);
            }

            if ((0x04 & flags) != 0)
            {
                SerializeQuotaPromises(writer, quota.Promises);
            }
        }

        /// <summary>
        /// BytesAffected is read as Int64, so the writer side must write eight bytes for it.
        /// </summary>
        private Message DeserializeQuota(MessageReader reader)
        {
            int flags;
            var quota = new QuotaControlMessage();
            flags = reader.ReadByte();
            if ((0x01 & flags) != 0)
            {
                quota.Action = (QuotaInquiryAction) reader.ReadByte();
            }

            if ((0x02 & flags) != 0)
            {
                quota.BytesAffected = reader.ReadInt64();
            }

            if ((0x04 & flags) != 0)
            {
                quota.Promises = DeserializeQuotaPromises(reader);
            }

            return quota;
        }

        /// <summary>
        /// Writes a record count followed by each promise's Provider endpoint; no other
        /// QuotaPromise data is put on the wire.
        /// </summary>
        private void SerializeQuotaPromises(MessageWriter writer, List<QuotaPromise> promises)
        {
            int count = promises.Count;
            writer.WriteRecordCount(count);
            for (int i = 0; i < count; ++i)
            {
                S4781.SerializeServiceEndpointDescriptor(writer, promises[i].Provider);
            }
        }

        /// <summary>
        /// Each promise is rebuilt with only its Provider set.
        /// </summary>
        private List<QuotaPromise> DeserializeQuotaPromises(MessageReader reader)
        {
            int count = reader.ReadRecordCount();
            var list = new List<QuotaPromise>();
            for (int i = 0; i < count; ++i)
            {
                ServiceEndpointDescriptor provider = S4781.DeserializeServiceEndpointDescriptor(reader);
                list.Add(new QuotaPromise {Provider = provider});
            }

            return list;
        }

        /// <summary>
        /// Layout: Int64 version, Int64 quotient, Int32 weight count, then one Int32 per weight.
        /// </summary>
        internal static RoutingVector DeserializeRouting(MessageReader reader)
        {
            long version = reader.ReadInt64();
            long quotient = reader.ReadInt64();

            int length = reader.ReadInt32();
            // The count must be between 0 and 256 inclusive; outside that range it is rejected
            // before any array is allocated, which bounds the memory a bad stream can request.
            // Writers must keep Weights within 256 entries for the vector to be read back.
            if (length < 0 || 256 < length)
            {
                throw new DataElementMalformedException("E4781-09: routing vector malformed.");
            }

            var weight = new long[length];
            for (int i = 0; i < length; ++i)
            {
                // Weights are held as long but carried as Int32, so only values inside the Int32
                // range round-trip unchanged.
                weight[i] = reader.ReadInt32();
            }

            return new RoutingVector(version, quotient, weight);
        }

        /// <summary>
        /// Expects a non-null routing with non-null Weights, since it reads Weights.Length
        /// directly.
        /// </summary>
        internal static void SerializeRouting(MessageWriter writer, RoutingVector routing)
        {
            writer.Write(routing.Version);
            writer.Write(routing.Quotient);

            int rlen = routing.Weights.Length;
            writer.Write(rlen);
            for (int i = 0; i < rlen; ++i)
            {
                // The cast narrows each long weight to 32 bits to match the Int32 reads in
                // DeserializeRouting.
                writer.Write((int) routing.Weights[i]);
            }
        }

        /// <summary>
        /// Layout: varint count, then that many vectors in DeserializeRouting format. A negative
        /// count is rejected, and each vector still enforces its own 256-weight limit.
        /// </summary>
        private static RoutingVector[] DeserializeRoutingList(MessageReader reader)
        {
            var count = BinaryReaderWriterExtensions.ReadVarInt32(reader);
            if (count < 0)
            {
                throw new DataElementMalformedException("E4781-09: routing vector malformed.");
            }

            var result = new List<RoutingVector>();
            for (int index = 0; index < count; ++index)
            {
                result.Add(DeserializeRouting(reader));
            }

            return result.ToArray();
        }

        private static void SerializeRoutingList(MessageWriter writer, RoutingVector[] routing)
        {
            // A null array writes nothing at all, not even a count; SerializeMaster calls this
            // only when its 0x10 bit shows the list is present.
            if (routing != null)
            {
                BinaryReaderWriterExtensions.WriteVarInt32(writer, routing.Length);
                foreach (var element in routing)
                {
                    SerializeRouting(writer, element);
                }
            }
        }

        /// <summary>
        /// A null key throws ArgumentNullException. The optional-key messages check for null
        /// through their flags first, but Congregate, Subscribe and Notification call this
        /// unconditionally.
        /// </summary>
        private void SerializeConsensusKey(MessageWriter writer, ConsensusKey key)
        {
            key = key ?? throw new System.ArgumentNullException(nameof(key));
            writer.WriteBuffer(key.Bytes);
        }

        /// <summary>
        /// Reads one length-delimited buffer and passes it to ConsensusKeyFactory, unlike key
        /// lists, which use fixed 32-byte reads.
        /// </summary>
        private ConsensusKey DeserializeConsensusKey(MessageReader reader)
        {
            return ConsensusKeyFactory.FromBytes(reader.ReadBuffer());
        }


        /// <summary>
        /// The master list is first serialized to its own byte array and then written as one
        /// buffer, so the reader can take exactly that buffer and pass it to S4061.
        /// </summary>
        private void SerializeMasterList(MessageWriter writer, MasterList list)
        {
            writer.WriteBuffer(S4061.Serialize(list));
        }

        private MasterList DeserializeMasterList(MessageReader reader)
        {
            return S4061.Deserialize(reader.ReadBuffer());
        }

        /// <summary>
        /// Uses a flags byte: 0x01 lost keys, 0x02 last time, 0x04 certificate, 0x08 routing
        /// vector.
        /// </summary>
        private void SerializeSynchronize(MessageWriter writer, SynchronizeMessage sync)
        {
            int flags = 0;
            // An empty Lost collection clears bit 0x01 just as null does, so the reader gets a
            // null Lost, not an empty array.
            flags |= sync.Lost?.Any() ?? false ? 0x01 : 0x00;
            flags |= sync.Last != default(System.DateTime) ? 0x02 : 0x00;
            flags |= sync.Certificate != null ? 0x04 : 0x00;
            flags |= sync.Routing != null ? 0x08 : 0x00;

            writer.Write((byte) flags);
            if ((0x01 & flags) != 0)
            {
                SerializeKeyList(writer, sync.Lost);
            }

            if ((0x02 & flags) != 0)
            {
                // The time is written as raw ticks, not through WriteTimestamp as in the status
                // and master messages.
                writer.Write(sync.Last.Ticks);
            }

            if ((0x04 & flags) != 0)
            {
                writer.WriteCertificate(sync.Certificate);
            }

            if ((0x08 & flags) != 0)
            {
                SerializeRouting(writer, sync.Routing);
            }
        }

        private Message DeserializeSynchronize(MessageReader reader)
        {
            int flags;
            var sync = new SynchronizeMessage();
            flags = reader.ReadByte();
            if ((0x01 & flags) != 0)
            {
                sync.Lost = DeserializeKeyList(reader).ToArray();
            }

            if ((0x02 & flags) != 0)
            {
                // The reader always marks the value as UTC, so a local or unspecified DateTime
                // sent here returns with its ticks unchanged but its Kind set to Utc.
                sync.Last = new System.DateTime(reader.ReadInt64(), System.DateTimeKind.Utc);
            }

            if ((0x04 & flags) != 0)
            {
                sync.Certificate = reader.ReadCertificate();
            }

            if ((0x08 & flags) != 0)
            {
                sync.Routing = DeserializeRouting(reader);
            }

            return sync;
        }

        /// <summary>
        /// Layout: record count, then each certificate; cs must not be null, and SerializeStatus
        /// and SerializeCertificateMessage both make sure of that before calling.
        /// </summary>
        private void SerializeCertificates(MessageWriter writer, CubeNetCertificate[] cs)
        {
            int len = cs.Length;
            writer.WriteRecordCount(len);
            for (int i = 0; i < len; ++i)
            {
                writer.WriteCertificate(cs[i]);
            }
        }

        /// <summary>
        /// Allocates an array of the record count before reading; a count of zero yields an empty
        /// array.
        /// </summary>
        private CubeNetCertificate[] DeserializeCertificates(MessageReader reader)
        {
            int len = reader.ReadRecordCount();
            var cs = new CubeNetCertificate[len];
            for (int i = 0; i < len; ++i)
            {
                cs[i] = reader.ReadCertificate();
            }

            return cs;
        }

        /// <summary>
        /// Each address is sent as its BAddress buffer and rebuilt through
        /// NetworkAddressManager.LoadAddress on the other side.
        /// </summary>
        private void SerializeAddressArray(MessageWriter writer, NetworkAddress[] waiters)
        {
            writer.WriteRecordCount(waiters.Length);
            foreach (var waiter in waiters)
            {
                writer.WriteBuffer(waiter.BAddress);
            }
        }

        private NetworkAddress[] DeserializeAddressArray(MessageReader reader)
        {
            int count = reader.ReadRecordCount();
            var waiters = new NetworkAddress[count];
            for (int i = 0; i < count; ++i)
            {
                waiters[i] = NetworkAddressManager.LoadAddress(reader.ReadBuffer());
            }

            return waiters;
        }

        /// <summary>
        /// The attachments are wrapped in an AttachParameterCollection so that the reader can
        /// verify the element type it gets back.
        /// </summary>
        internal static void SerializeAttachParameters(MessageWriter writer,
            IEnumerable<AttachParameters> attachments)
        {
            S4450.SerializeToWriter(writer, new AttachParameterCollection() {Items = attachments.ToList()});
        }

        /// <summary>
        /// Reads with a new SELRARIASerializer rather than the shared S4450 field. A collection
        /// with null Items returns an empty array, and any other element type throws
        /// ArgumentException.
        /// </summary>
        internal static AttachParameters[] DeserializeAttachParameters(MessageReader reader)
        {
            var element = new SELRARIASerializer().DeserializeFromReader(reader);
            switch (element)
            {
                case AttachParameterCollection request:
                    return request.Items != null? request.Items.ToArray() : new AttachParameters[0];
                default:
                    throw new System.ArgumentException("E4781-07: attachment collection expected, got [" +
                                                       element + "].");
            }
        }

        /// <summary>
        /// The results are wrapped in an AttachResultCollection for the same type check on the
        /// reading side.
        /// </summary>
        private void SerializeAttachResults(MessageWriter writer,
            IEnumerable<AttachResult> results)
        {
            var work = new AttachResultCollection();
            work.Items = results.ToList();
            S4450.SerializeToWriter(writer, work);
        }

        /// <summary>
        /// Returns the collection's Items as they stand, with no substitution for null, unlike
        /// DeserializeAttachParameters.
        /// </summary>
        private IEnumerable<AttachResult> DeserializeAttachResults(MessageReader reader)
        {
            var element = new SELRARIASerializer().DeserializeFromReader(reader);
            switch (element)
            {
                case AttachResultCollection request:
                    return request.Items;
                default:
                    throw new System.ArgumentException("E4781-08: attachment collection expected, got [" +
                                                       element + "].");
            }
        }

        /// <summary>
        /// The parameters object is written directly, with no wrapper collection.
        /// </summary>
        private void SerializeQueryParameters(MessageWriter writer,
            QueryParameters parameters)
        {
            S4450.SerializeToWriter(writer, parameters);
        }

        /// <summary>
        /// Anything other than a QueryParameters element throws DataElementMalformedException
        /// rather than the ArgumentException used by the attachment readers.
        /// </summary>
        private QueryParameters DeserializeQueryParameters(MessageReader reader)
        {
            switch (S4450.DeserializeFromReader(reader))
            {
                case QueryParameters request:
                    return request;
                default:
                    throw new DataElementMalformedException("E4781-10: expected query-parameters.");
            }
        }

        /// <summary>
        /// Writes a varint count, then each key's raw bytes with no length in front, so every key
        /// must be exactly ConsensusKeySize (32) bytes or later keys misalign on reading. The
        /// sequence is enumerated twice, once for Count and once for the loop.
        /// </summary>
        private void SerializeKeyList(MessageWriter writer, IEnumerable<ConsensusKey> keys)
        {
            int count = keys.Count();
            BinaryReaderWriterExtensions.WriteVarInt32(writer, count);
            foreach (var key in keys)
            {
                writer.Write(key.Bytes);
            }
        }

        /// <summary>
        /// For example, a count of 2 consumes 64 bytes after the varint, in two 32-byte reads. A
        /// negative count makes Enumerable.Range throw.
        /// </summary>
        private IEnumerable<ConsensusKey> DeserializeKeyList(MessageReader reader)
        {
            var result = new List<ConsensusKey>();
            int count = BinaryReaderWriterExtensions.ReadVarInt32(reader);
            foreach (var index in Enumerable.Range(0, count))
            {
                result.Add(ConsensusKeyFactory.FromBytes(reader.ReadBytes(ConsensusKeySize)));
            }

            return result;
        }

        /// <summary>
        /// Layout: key buffer, address-list buffer, body buffer. CongregationWriter builds the last
        /// two from the message, and the key is mandatory here.
        /// </summary>
        private void SerializeCongregate(MessageWriter writer, CongregateMessage congregate)
        {
            var work = new CongregationWriter(congregate);
            SerializeConsensusKey(writer, congregate.Key);
            writer.WriteBuffer(work.AddressList);
            writer.WriteBuffer(work.Body);
        }


        /// <summary>
        /// The two buffers are read in the order written and, together with the key, passed to
        /// CongregationReader, which builds the resulting message.
        /// </summary>
        private Message DeserializeCongregate(MessageReader reader)
        {
            var key = DeserializeConsensusKey(reader);
            var list = reader.ReadBuffer();
            var body = reader.ReadBuffer();
            var work = new CongregationReader(list, body, key);
            return work.Message;
        }


        /// <summary>
        /// Unlike most bodies, the key comes before the flags byte; bit 0x01 carries Enable.
        /// </summary>
        private void SerializeSubscribe(MessageWriter writer, SubscribeMessage subscribe)
        {
            int flags = 0;
            flags |= subscribe.Enable ? 0x01 : 0x00;
            SerializeConsensusKey(writer, subscribe.Key);
            writer.Write((byte) flags);
        }

        /// <summary>
        /// Reads the key first and the flags byte second, matching SerializeSubscribe's order.
        /// </summary>
        private Message DeserializeSubscribe(MessageReader reader)
        {
            var subscribe = new SubscribeMessage {Key = DeserializeConsensusKey(reader)};
            int flags = reader.ReadByte();
            subscribe.Enable = (0x01 & flags) != 0;
            return subscribe;
        }

        /// <summary>
        /// The body is only the mandatory key.
        /// </summary>
        private void SerializeNotification(MessageWriter writer, NotificationMessage notification)
        {
            SerializeConsensusKey(writer, notification.Key);
        }

        private Message DeserializeNotification(MessageReader reader)
        {
            return new NotificationMessage  {Key = DeserializeConsensusKey(reader)};
        }
    }
}
