/*
 * Encodes service messages as BER and decodes them back. A message is a sequence: an integer kind
 * (1 for request, 2 for response), the interface type's short name, the method name and the
 * handle, then one element per value. Deserialize reads these in the same order and rebuilds the
 * message. Each element's tag selects its form: universal tags for strings, bytes, integers,
 * booleans, null and collections, and application tags 1 to 3 for keys, security methods and key
 * information. Collections and key-info records recurse through the same element routines.
 */
using Common;
using Serialization.BER;
using System;
using System.Collections.Generic;
using System.IO;
using Security.Interfaces.KeyStores;

namespace Security.Serialization
{
    public class ServiceMessageSerializer
    {
        protected bool Verbose = false;

        /// <summary>
        /// Application tags 1 and 3 are constructed and wrap the key and key-info records. Tag 2 is
        /// primitive and holds only a security-method type name.
        /// </summary>
        public readonly static Tag KeyTag = new(TagClass.APPLICATION, true, 1);
        public readonly static Tag SecurityMethodTag = new(TagClass.APPLICATION, false, 2);
        public readonly static Tag KeyInfoTag = new(TagClass.APPLICATION, true, 3);

        public void Serialize(ServiceMessage message, Stream stream)
        {
            BERWriter writer = new(stream);
            writer.WriteStartSequence();

            writer.WriteInteger(message is ServiceRequest ? 1 : 2);
            // Only the short type name is sent. The reader resolves it with PartialTypeResolver,
            // so the name must be resolvable on the receiving side.
            writer.WriteUTF8String(message.InterfaceType.Name);
            writer.WriteUTF8String(message.MethodName);
            // A null handle is written as an empty string, so it comes back empty, not null.
            var handle = message.Handle == null ? string.Empty : message.Handle;
            writer.WriteUTF8String(handle);
            foreach (var e in message.Elements)
            {
                SerializeElement(e, writer);
            }
            // Closes the outer sequence. Deserialize stops reading elements when it reaches this
            // end tag.
            writer.WriteEndElement();

            // Verbose is a protected field that starts false, so only a subclass can turn on this
            // debug dump.
            if (Verbose)
            {
                Log.CreateDebug()
                    .WithHeader("M2173-29: RKS message [{0}] serialized:", message)
                    .WithData(writer.DocumentNode.ToPrettyString())
                    .Submit();
            }
        }

        public ServiceMessage Deserialize(Stream stream)
        {
            BERReader reader = new(stream);
            ServiceMessage message;
            reader.ReadStartSequence();
            // Any kind other than 1 or 2 throws ArgumentException.
            var kind = reader.ReadInt32();
            switch (kind)
            {
                case 1:
                    message = new ServiceRequest();
                    break;
                case 2:
                    message = new ServiceResponse();
                    break;
                default:
                    throw new ArgumentException();
            }
            message.InterfaceType = PartialTypeResolver.Resolve(reader.ReadUTF8String());
            message.MethodName = reader.ReadUTF8String();
            message.Handle = reader.ReadUTF8String();
            Tag tag;
            // Elements are read until the outer sequence's end tag. Each tag that is read selects
            // the decoder in DeserializeElement.
            while (!(tag = reader.Read()).IsEndTag)
            {
                message.Elements.Add(DeserializeElement(tag, reader));
            }
            return message;
        }

        private void SerializeElement(object element, BERWriter writer)
        {
            // Checks run in order and the first match wins. For integers, only long is accepted: a
            // plain int that is not an enum falls through to the final exception.
            if (element == null)
            {
                writer.WriteNull();
                return;
            }

            if (element is string)
            {
                writer.WriteUTF8String((string)element);
                return;
            }

            if (element is byte[])
            {
                writer.WriteOctetString((byte[])element);
                return;
            }

            if (element is long)
            {
                writer.WriteInt64((long)element);
                return;
            }

            if (element is Key)
            {
                SerializeKey((Key)element, writer);
                return;
            }

            if (element is bool)
            {
                // Booleans are written as integers under the BOOLEAN tag and read back with
                // GetBooleanValue.
                writer.WriteInteger((bool)element ? 1 : 0, UniversalTags.BOOLEAN);
                return;
            }

            if (element.GetType().IsEnum)
            {
                // Unboxing to int works only for enums whose underlying type is int. On the other
                // side the value decodes as INTEGER into a long, which Get<T> turns back into the
                // enum.
                writer.WriteInteger((int)element);
                return;
            }

            // Covariance lets sequences of reference types match here, for example List<Key> or
            // string[]. A List<long> does not match. Matched sequences are written as SET_OF and
            // read back as List<object>.
            if(element is IEnumerable<object>)
            {
                SerializeCollection((IEnumerable<object>)element, writer);
                return;
            }

            if(element is SecurityMethod)
            {
                // Only the concrete type's short name travels, not any state of the object. The
                // reader creates a fresh instance with the parameterless constructor.
                writer.WriteUTF8String(element.GetType().Name, SecurityMethodTag);
                return;
            }

            if (element is KeyInfo)
            {
                SerializeKeyInfo((KeyInfo)element, writer);
                return;
            }

            throw new Exception("E2173-19: key-store message serializer does not support [" + element.GetType().FullName + "].");
        }


        private void SerializeCollection(IEnumerable<object> collection, BERWriter writer)
        {
            writer.WriteStartElement(UniversalTags.SET_OF);
            foreach (var e in collection)
            {
                SerializeElement(e, writer);
            }
            writer.WriteEndElement();
        }

        private object DeserializeElement(Tag tag, BERReader reader)
        {
            object v;

            if (tag == UniversalTags.UTF8String)
            {
                v = reader.Node.GetUTF8String();
            }
            else if (tag == UniversalTags.INTEGER)
            {
                // Every INTEGER decodes as Int64, which is why the writer takes long and Get<T>
                // converts enums from long.
                v = reader.Node.GetInt64();
            }
            else if (tag == UniversalTags.OCTET_STRING)
            {
                v = reader.Node.Value;
            }
            else if (tag == UniversalTags.BOOLEAN)
            {
                v = reader.Node.GetBooleanValue();
            }
            else if (tag == KeyTag)
            {
                v = DeserializeKey(reader);
            }
            else if (tag == UniversalTags.NULL)
            {
                v = null;
            }
            else if (tag == UniversalTags.SET_OF)
            {
                v = DeserializeCollection(reader);
            }
            else if (tag == SecurityMethodTag)
            {
                v = DeserializeSecurityMethod(reader.Node.GetUTF8String());
            }
            else if(tag == KeyInfoTag)
            {
                v = DeserializeKeyInfo(reader);
            }
            else
            {
                throw new ArgumentException("E2173-32: unexpected tag " + tag?.ToString() + ".");
            }
            return v;
        }

        private object DeserializeSecurityMethod(string typename)
        {
            var type = PartialTypeResolver.Resolve(typename);
            // The resolved type must be concrete and derive from SecurityMethod. An unknown,
            // abstract or unrelated name throws instead of being instantiated.
            if (type == null || type.IsAbstract || !typeof(SecurityMethod).IsAssignableFrom(type))
            {
                throw new ArgumentException("security method type [" + typename + "] is not supported.");
            }
            return Activator.CreateInstance(type);
        }

        private object DeserializeCollection(BERReader reader)
        {
            var list = new List<object>();
            Tag tag;
            // Reads elements up to the SET_OF end tag. Nested collections recurse through
            // DeserializeElement.
            while (!(tag = reader.Read()).IsEndTag)
            {
                list.Add(DeserializeElement(tag, reader));
            }
            return list;
        }

        private void SerializeKey(Key key, BERWriter writer)
        {
            // Bit 0 of the flags records whether the key carries a private part.
            long flags = 0;

            if (key.HasPrivate)
                flags = flags | 1;
          
            writer.WriteStartElement(KeyTag);
            writer.WriteOctetString(key.ID);
            // The key record has four fields: ID, a NULL in the algorithm slot, flags and raw
            // data. DeserializeKey reads them in this order.
            writer.WriteNull();
            writer.WriteInt64(flags);
            writer.WriteOctetString(key.RawData);
            writer.WriteEndElement();
        }

        private Key DeserializeKey(BERReader reader)
        {
            Key key = new()
            {
                ID = reader.ReadOctetString()
            };
            // Reads the algorithm slot. Any tag there other than NULL throws
            // NotSupportedException.
            reader.Read();
            if (reader.Node.Tag != UniversalTags.NULL)
                throw new NotSupportedException($"E2360-06: algorithm identifier [{reader.Node.Tag}] was not supported.");
            long flags = reader.ReadInt64();
            key.HasPrivate = (flags & 1) != 0;
            key.RawData = reader.ReadOctetString();
            reader.ReadEndElement();
            return key;
        }

        private void SerializeKeyInfo(KeyInfo element, BERWriter writer)
        {
            writer.WriteStartElement(KeyInfoTag);
            SerializeKey(element.Key, writer);
            // Flag bits are 1 for export allowed, 2 for trusted, 4 for persisted and 8 for shared.
            // For example, an exportable persisted key writes 1|4 = 5.
            var flags = (element.AllowExport ? 1 : 0) | (element.IsTrusted ? 2 : 0) | (element.IsPersisted ? 4 : 0) | (element.IsShared ? 8 : 0);
            writer.WriteInt64(flags);
            // Labels are written as one ';'-separated string, which is empty when Labels is null.
            // A label must not contain ';' itself if it is to survive the round trip.
            var labels = element.Labels == null ? string.Empty : element.Labels.ToSeparatorList(";");
            writer.WriteUTF8String(labels);
            writer.WriteEndElement() ;
        }

        private KeyInfo DeserializeKeyInfo(BERReader reader)
        {
            KeyInfo info = new KeyInfo();
            // Consumes the inner key tag first, because DeserializeKey starts reading at the key's
            // ID field.
            reader.Read(KeyTag);
            info.Key = DeserializeKey(reader);
            long flags = reader.ReadInt64();
            string value = reader.ReadUTF8String();
            reader.ReadEndElement();
            info.AllowExport = ((flags & 1) != 0);
            info.IsTrusted = ((flags & 2) != 0);
            info.IsPersisted = ((flags & 4) != 0);
            info.IsShared = ((flags & 8) != 0);
            // An empty string yields an empty array, so labels that were null when written come
            // back as an empty array, not null.
            info.Labels = value.Length == 0 ? new string[0] : value.Split(';');
            return info;
        }
    }
}
