/*
 * Encodes and decodes a congregate message as two byte arrays: an address list of 32-byte entries,
 * and a tagged body that refers to each address by its index in that list. The writer builds the
 * body first and gives each distinct address the next index in first-use order. It then writes the
 * address list from the same dictionary, so reading AddressList forces the body to be built. The
 * reader parses lazily: the message is decoded on first access, and the address table is loaded on
 * the first index lookup. Body sections are varint tag streams that end with tag 0, and unknown
 * tags throw.
 */
using Serialization.S4450;
using Common;
using BRIVOTEC.Consensus;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Logical.Serialization;
using DRATAVEL.Data;

namespace BRIVOTEC.Consensus.Serialization;

   internal class CongregationReader
   {
      /// <summary>
      /// Filled by ValidateMessage on the first read of Message, so parse errors appear there
      /// rather than in the constructor. Lazy&lt;T&gt; in its default mode caches a thrown
      /// exception and rethrows it on later reads.
      /// </summary>
      readonly Lazy<CongregateMessage> _message;
      /// <summary>
      /// Decoded only when the first address index is resolved; index n refers to the n-th 32-byte
      /// block of AddressList.
      /// </summary>
      readonly Lazy<NetworkAddress[]> _addresses;


      public Byte[] AddressList { get; }
      public Byte[] Body { get; }
      public ConsensusKey Key { get; }


      public CongregateMessage Message => _message.Value;
      NetworkAddress[] AddressMap => _addresses.Value;


      public CongregationReader(Byte[] addresslist, Byte[] body, ConsensusKey key)
      {
         AddressList = addresslist;
         Body = body;
         Key = key;
         _message = new(ValidateMessage);
         _addresses = new(ValidateAddresses);
      }


      /// <summary>
      /// Reads consecutive 32-byte blocks until the stream ends, so a 96-byte AddressList yields
      /// three addresses at indices 0, 1 and 2.
      /// </summary>
      NetworkAddress[] ValidateAddresses()
      {
         var ad = new List<NetworkAddress>();
         using(var input = new MemoryStream(AddressList))
            while(input.Position < input.Length)
               ad.Add(NetworkAddressManager.LoadAddress(input.ReadBuffer(32)));

         return ad.ToArray();
      }
      /// <summary>
      /// Body layout is one direction byte, then tagged items in any order and number (1 report, 2
      /// routing record, 3 token, 4 waiter address) until tag 0. Each list stays null until its
      /// first item, so a section with no items comes out as a null array, not an empty one.
      /// </summary>
      CongregateMessage ValidateMessage()
      {
         var message = new CongregateMessage();
         message.Key =Key;

         List<Report>? reports = null;
         List<RoutingRecord>? routingrecords = null;
         List<CongregationToken>? tokens = null;
         List<NetworkAddress>? waiters = null;

         using(var input = new MemoryStream(Body))
         using(var reader = new MessageReader(input, true))
         {
            message.Direction = (CongregationDirection)reader.ReadByte();

            Int32 tag;
            while(0 != (tag = reader.ReadVarInt32()))
               switch(tag)
               {
                  case 1: 
                     DeserializeReport(reader, ref reports);
                     break;

                  case 2:
                     DeserializeRoutingRecord(reader, ref routingrecords);
                     break;

                  case 3:
                     DeserializeToken(reader, ref tokens);
                     break;

                  case 4:
                     waiters = waiters ?? new();
                     waiters.Add(DeserializeAddress(reader));
                     break;

                  default:
                     throw new NotSupportedException("E5210-03: tag " + tag + " was not supported.");
               }
         }

         message.Reports = reports?.ToArray();
         message.Routing = routingrecords?.ToArray();
         message.Tokens = tokens?.ToArray();
         message.Waiters = waiters?.ToArray();

         return message;

      }
      /// <summary>
      /// A token starts with its address index, then optional tagged fields until tag 0. A field
      /// that appears twice keeps its last value. A field that is absent is never assigned here.
      /// </summary>
      void DeserializeToken(MessageReader reader, ref List<CongregationToken>? tokens)
      {
         var token = new CongregationToken();
         token.Address = DeserializeAddress(reader);
         Int32 tag;
         while(0 != (tag = reader.ReadVarInt32()))
            switch(tag)
            {
               case 1:
                  token.AcceptedCycle = DeserializeCycle(reader);
                  break;

               case 2:
                  token.AttachmentsPending = DeserializeAttachments(reader);
                  break;

               case 3:
                  token.MasterListExisting = DeserializeMasterList(reader);
                  break;

               case 4:
                  token.Score = reader.ReadDouble();
                  break;

               case 5:
                  token.Routing = ContingentMessageSerializer.DeserializeRouting(reader);
                  break;

               case 6:
                  token.TimeCreated = DeserializeTimestamp(reader);
                  break;

               case 7:
                  token.LastModified = DeserializeTimestamp(reader);
                  break;

               default:
                  throw new NotSupportedException("E5210-03: tag " + tag + " was not supported.");
            }
         tokens = tokens ?? new();
         tokens.Add(token);
      }
      /// <summary>
      /// The writer stores only Ticks, so Kind is not carried; every decoded timestamp is marked
      /// UTC.
      /// </summary>
      DateTime DeserializeTimestamp(MessageReader reader) => new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
      MasterList DeserializeMasterList(MessageReader reader) => ContingentMessageSerializer.S4061.Deserialize(reader.ReadBuffer());
      AttachParameters[] DeserializeAttachments(MessageReader reader) => ContingentMessageSerializer.DeserializeAttachParameters(reader);
      /// <summary>
      /// Each member needs at least one byte for its index varint, so a count above Body.Length
      /// cannot be valid. With a 40-byte body, a count of 41 is rejected before any member is read.
      /// </summary>
      CycleIdentifier DeserializeCycle(MessageReader reader)
      {
         var count = reader.ReadVarInt32();
         if(count < 0 || count > Body.Length)
            throw new InvalidDataException("E5210-04: cycle member count " + count + " is out of range.");

         var members = new List<NetworkAddress>();
         for(var j = 0; j < count; j++)
            members.Add(DeserializeAddress(reader));
         return new CycleIdentifier(members); 
      }
      void DeserializeRoutingRecord(MessageReader reader, ref List<RoutingRecord>? routingrecords)
      {
         var rr = new RoutingRecord();
         rr.Address = DeserializeAddress(reader);
         rr.Routing = ContingentMessageSerializer.DeserializeRouting(reader);

         routingrecords = routingrecords ?? new();
         routingrecords.Add(rr);
      }
      /// <summary>
      /// A report is a subject index followed by tag-4 issuer entries until tag 0, and any other
      /// tag throws. The list is created before parsing, and Issuers is always an array, possibly
      /// empty.
      /// </summary>
      void DeserializeReport(MessageReader reader, ref List<Report>? reports)
      {
         var issuers = new List<NetworkAddress>();

         reports = reports??new();

         var report = new Report();
         report.Subject = DeserializeAddress(reader);
         Int32 tag;
         while(0 != (tag = reader.ReadVarInt32()))
            switch(tag)
            {
               case 4:
                  issuers.Add(DeserializeAddress(reader));
                  break;

               default:
                  throw new NotSupportedException("E5210-02: tag " + tag + " was not supported.");
            }
         report.Issuers = issuers.ToArray();
         reports.Add(report);
      }
      /// <summary>
      /// The unsigned comparison also rejects negative indices: -1 becomes 4294967295, which is
      /// never below the map length.
      /// </summary>
      NetworkAddress DeserializeAddress(MessageReader reader)
      {
         var index = reader.ReadVarInt32();
         var map = AddressMap;
         if((UInt32)index >= (UInt32)map.Length)
            throw new InvalidDataException("E5210-05: address index " + index + " is out of range.");
         return map[index];
      }
   }

   internal class CongregationWriter
   {
      Lazy<byte[]> _addresslist;
      Lazy<byte[]> _body;
      /// <summary>
      /// Maps each distinct address to its index in first-use order, and is filled only as a side
      /// effect of building the body. An index resolves correctly only if the keys enumerate in the
      /// same order the indices were assigned.
      /// </summary>
      Dictionary<NetworkAddress, int> _addressmap;


      public CongregateMessage Message { get; }
      public byte[] AddressList => _addresslist.Value;
      public byte[] Body => _body.Value;


      public CongregationWriter(CongregateMessage message)
      {
         Message = message;
         _addresslist = new(ValidateAddressList);
         _body = new(ValidateBody);

         _addressmap = new();
      }


      /// <summary>
      /// Forces the body to be built first, because building it populates _addressmap. Without
      /// this, reading AddressList before Body would produce an empty list.
      /// </summary>
      byte[] ValidateAddressList()
      {
         _ = Body;
         using var output = new MemoryStream();
         foreach(var a in _addressmap.Keys)
            output.Write(a.BAddress);

         return output.ToArray();
      }
      /// <summary>
      /// Mirrors ValidateMessage: a direction byte, then the four sections, then the terminating 0
      /// tag.
      /// </summary>
      byte[] ValidateBody()
      {
         using var output = new MemoryStream();
         using var writer = new MessageWriter(output, true);
         writer.Write((byte)Message.Direction);

         SerializeItems(writer, 1, Message.Reports, SerializeReport);
         SerializeItems(writer, 2, Message.Routing, SerializeRoutingRecord);
         SerializeItems(writer, 3, Message.Tokens, SerializeToken);
         SerializeItems(writer, 4, Message.Waiters, SerializeAddress);

         writer.WriteVarInt32(0);

         return output.ToArray();
      }
      /// <summary>
      /// Writes the tag before every element. A null or empty sequence writes nothing, so an empty
      /// array on this side reads back as null.
      /// </summary>
      void SerializeItems<R>(MessageWriter writer, Int32 tag, IEnumerable<R>? argument, Action<MessageWriter, R> elementserializer)
      {
         if(argument != null)
            foreach(var r in argument)
            {
               writer.WriteVarInt32(tag);
               elementserializer(writer, r);
            }
      }
      void SerializeReport(MessageWriter writer, Report report)
      {
         SerializeAddress(writer, report.Subject);

         SerializeItems(writer, 4, report.Issuers, SerializeAddress);

         writer.WriteVarInt32(0);
      }
      void SerializeRoutingRecord(MessageWriter writer, RoutingRecord record)
      {
         SerializeAddress(writer, record.Address);
         ContingentMessageSerializer.SerializeRouting(writer, record.Routing);
      }
      /// <summary>
      /// The first occurrence of an address takes the next free index. Addresses A, B, A are
      /// written as 0, 1, 0.
      /// </summary>
      void SerializeAddress(MessageWriter writer, NetworkAddress address)
      {
         if(!_addressmap.TryGetValue(address, out var index))
         {
            index = _addressmap.Count;
            _addressmap.Add(address, index);
         }
         writer.WriteVarInt32(index);
      }
      /// <summary>
      /// Fields holding default values are left out and the reader does not set them: null
      /// references, a Score of 0, and default DateTime values. The address always comes first and
      /// tag 0 always closes the token.
      /// </summary>
      void SerializeToken(MessageWriter writer, CongregationToken token)
      {
         SerializeAddress(writer, token.Address);

         if(token.AcceptedCycle is not null)
         {
            writer.WriteVarInt32(1);
            SerializeCycle(writer, token.AcceptedCycle);
         }
         if(token.AttachmentsPending is IEnumerable<AttachParameters> attachments)
         {
            writer.WriteVarInt32(2);
            ContingentMessageSerializer.SerializeAttachParameters(writer, attachments);
         }
         if(token.MasterListExisting is MasterList masterlist)
         {
            writer.WriteVarInt32(3);
            SerializeMasterList(writer, masterlist);
         }
         // Because 0.0 and -0.0 compare equal, neither value is written.
         if(0 != token.Score)
         {
            writer.WriteVarInt32(4);
            writer.Write(token.Score);
         }
         if(token.Routing is RoutingVector routing)
         {
            writer.WriteVarInt32(5);
            ContingentMessageSerializer.SerializeRouting(writer, routing);
         }
         // Only Ticks are written, so the reader marks the value as UTC whatever its original
         // Kind.
         if(default != token.TimeCreated)
         {
            writer.WriteVarInt32(6);
            writer.Write(token.TimeCreated.Ticks);
         }
         if(default != token.LastModified)
         {
            writer.WriteVarInt32(7);
            writer.Write(token.LastModified.Ticks);
         }

         writer.WriteVarInt32(0);
      }
      void SerializeMasterList(MessageWriter writer, MasterList ml)
      {
         writer.WriteBuffer(ContingentMessageSerializer.S4061.Serialize(ml));
      }
      /// <summary>
      /// Writes the member count and then one address index per member, matching DeserializeCycle.
      /// The members are copied to an array first so the count written equals the number of members
      /// enumerated.
      /// </summary>
      void SerializeCycle(MessageWriter writer, CycleIdentifier cycle)
      {
         var members = cycle.Members.ToArray();
         writer.WriteVarInt32(members.Length);
         foreach(var member in members)
            SerializeAddress(writer, member);
      }
   }
