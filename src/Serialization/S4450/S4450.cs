/*
 * Writes and reads objects as a tagged binary stream driven by a SerializationTagMap: each object
 * is its descriptor tag, then its tag-prefixed members, then a zero byte. SerializeToWriter and
 * DeserializeFromReader are the entry points; each wraps the map and the writer or reader in a
 * SerializationContext, handles the optional version header, then recurses through descriptors.
 * For each member, GetElementWriter and GetElementReader choose one of four routines: a custom
 * serializer named by SerializerFlagsAttribute, a built-in scalar routine, a collection routine or
 * nested-object recursion. Both sides must choose matching routines because the stream carries no
 * type information beyond tags. Members holding a default value are left out of the stream, so on
 * read they keep whatever the new instance's constructor set.
 */
#pragma warning disable IDE1006 // Suppress warnings about underscored name to mimic serializer version scheme. 
#pragma warning disable SA1300 // Scheme-consistent casing disabled for names with numeric suffix.

using Common;

namespace Serialization.S4450;

    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Subclasses supply Map and may override HeaderMagic. Every per-member routine is static and
    /// sees shared state only through the SerializationContext it is handed, so one map can drive
    /// any number of contexts.
    /// </summary>
    public abstract  class S4450SerializerBase : IS4450Serializer
    {
        #region [Interface]

        /// <summary>
        /// This value is written first in the version header and compared on read, so a stream
        /// written with a different value fails in DeserializeVersion.
        /// </summary>
        public virtual uint HeaderMagic
        {
            get { return 1346682560u; }
        }

        public abstract SerializationTagMap Map { get; }

        public static bool ShowIO
        {
            get;
            set;
        }
        #endregion [Interface]

        #region [Trace]

        /// <summary>
        /// This turns a failed precondition into an InvalidOperationException. SerializeTag uses it
        /// to keep tag zero out of the stream.
        /// </summary>
        static void Check(bool condition, string message)
        {
            if (!condition)
                throw new InvalidOperationException(message);
        }

        /// <summary>
        /// Because of the Conditional attribute, calls to this method are dropped unless the
        /// VERBOSE symbol is defined, so its message arguments are not even built in other builds.
        /// </summary>
        [Conditional("VERBOSE")]
        static void Trace(bool condition, string message)
        {
            if (condition)
                Common.Log.CreateDebug().WithHeader("[{0,-30}] {1}", "SerializerBase", message).Submit();
        }

        /// <summary>
        /// This has the same body as Trace but is not conditional, so the message is logged in
        /// every build whenever the condition holds.
        /// </summary>
        static void Warning(bool condition, string message)
        {
            if (condition)
                Common.Log.CreateDebug().WithHeader("[{0,-30}] {1}", "SerializerBase", message).Submit();
        }
        #endregion [Trace]

        #region [Serization - Interface]

        /// <summary>
        /// The version header has to be written before the root object because
        /// DeserializeFromReader reads it first. The root descriptor comes from the argument's
        /// runtime type, so a derived instance is written under its own tag.
        /// </summary>
        public void SerializeToWriter(BinaryWriter writer, object argument)
        {
            if (writer == null)
                throw new ArgumentNullException("writer");
            if (argument == null)
                throw new ArgumentNullException("argument");
            using (var context = new SerializationContext(Map, writer))
            {
                SerializeVersion(writer);
                Serialize(context, Map.GetDescriptor(argument.GetType()), argument);
            }
        }

        /// <summary>
        /// Reads the header (if the map has a version), then exactly one root object. The reader is
        /// left positioned just after that object's closing zero byte.
        /// </summary>
        public object DeserializeFromReader(BinaryReader reader)
        {
            object result;
            using (var context = new SerializationContext(Map, reader))
            {
                DeserializeVersion(reader);
                result = Deserialize(context);
            }
            return result;
        }
        #endregion [Serization - Interface]

        #region [Serization - Default]

        internal delegate void ValueWrite(SerializationContext context, object value);
        /// <summary>
        /// Only string and int items of value collections get a writer here. The int is written as
        /// a fixed four-byte value, unlike int members, which use WriteVarInt32; TryGetValueReader
        /// reads it back with ReadInt32 to match.
        /// </summary>
        static ValueWrite TryGetValueWriter(Type valuetype)
            => valuetype == typeof(string)
                ? (c, v) => c.Writer.Write((string)v)
                : valuetype == typeof(int)
                    ? (c, v) => c.Writer.Write((int)v)
                    : null;

        /// <summary>
        /// These types are tested before the IEnumerable test in GetElementWriter. That order
        /// matters: string and byte[] are both enumerable, and without it they would be sent to the
        /// collection path.
        /// </summary>
        static TagMap.ElementWrite TryGetDefaultElementWriter(Type membertype)
            => membertype == typeof(string) ? SerializeString
            : membertype == typeof(int)     ? SerializeInt32
            : membertype == typeof(long)    ? SerializeInt64
            : membertype == typeof(DateTime)? SerializeDateTime
            : membertype == typeof(decimal) ? SerializeDecimal
            : membertype == typeof(bool)    ? SerializeBoolean
            : membertype == typeof(byte[])  ? SerializeBuffer
            : membertype == typeof(float)   ? SerializeFloat
            : membertype == typeof(double)  ? SerializeDouble
            : membertype.IsEnum             ? SerializeEnum
            : null;

        /// <summary>
        /// This chooses between a count-prefixed value collection (string or int items) and a
        /// zero-terminated object collection (class items). For example, a List&lt;long&gt; member
        /// fails here with NotSupportedException.
        /// </summary>
        static TagMap.ElementWrite GetCollectionElementWriter(TagMap.Element e)
        {
            Type element_type;
            try
            {
                element_type = e.GetElementType();
            }
            catch (Exception ex)
            {
                // The failure is wrapped so that the message names the member and its declaring
                // type. The reader side calls GetElementType without this wrapping.
                throw new ApplicationException("E5062-06: element type for " + e.Name.Quote() + " in [" + e.Member.DeclaringType.FullName + "] unavailable.", ex);
            }
            var valuewriter  = TryGetValueWriter(element_type);

            // The lambda captures valuewriter, so the type lookup runs once when the writer is
            // built, not once per item.
            return valuewriter != null
                ? (c, _e, v) => SerializeValueCollection(c, _e, v, valuewriter)
                : element_type.IsClass
                    ? SerializeObjectCollection
                    : throw new NotSupportedException("E4452-05: serializer collection element-type [" + element_type.FullName + "] was not supported.");
        }

        /// <summary>
        /// The order of precedence is: a custom serializer type from SerializerFlagsAttribute, then
        /// a built-in scalar, then any IEnumerable, then any class as a nested object. Any other
        /// value type, such as short or Guid, throws NotSupportedException.
        /// </summary>
        internal static TagMap.ElementWrite GetElementWriter(TagMap.Element e)
        {
            var attrs = GetElementAttributes(e);
            if (attrs.Serializer is Type stype)
                return (c, elt, v) => SerializeCustom(c, elt, v, stype);

            return TryGetDefaultElementWriter(e.Member.Type) is TagMap.ElementWrite default_writer
                ? default_writer
                : typeof(System.Collections.IEnumerable).IsAssignableFrom(e.Member.Type)
                    ? GetCollectionElementWriter(e)
                    : e.Member.Type.IsClass
                        ? SerializeObject
                        : throw new NotSupportedException("E4450-06: serialization member-type [" + e.Member.Type.FullName + "] was not supported.");
        }
        #endregion [Serialization - Default]

        #region [Deserialization]

        internal delegate object ValueRead(SerializationContext context);

        /// <summary>
        /// This mirrors TryGetValueWriter, and the two must stay in step: a type added on one side
        /// only would make collection items unreadable.
        /// </summary>
        internal static ValueRead TryGetValueReader(Type valuetype)
            => valuetype == typeof(string)  ? c => c.Reader.ReadString()
            : valuetype == typeof(int)      ? c => c.Reader.ReadInt32()
            : null;

        /// <summary>
        /// This list matches TryGetDefaultElementWriter type for type; the order differs, but each
        /// type test is exclusive so the order does not matter.
        /// </summary>
        internal static TagMap.ElementRead TryGetDefaultElementReader(Type membertype)
            => membertype == typeof(string) ? DeserializeString
            :  membertype == typeof(int)    ? DeserializeInt32
            :  membertype == typeof(long)   ? DeserializeInt64
            :  membertype == typeof(bool)   ? DeserializeBoolean
            :  membertype == typeof(byte[]) ? DeserializeBuffer
            :  membertype == typeof(DateTime)? DeserializeDateTime
            :  membertype == typeof(decimal)? DeserializeDecimal
            :  membertype == typeof(float)  ? DeserializeFloat
            :  membertype == typeof(double) ? DeserializeDouble
            :  membertype.IsEnum            ? DeserializeEnum
            :  null;

        /// <summary>
        /// A string or int element type means a count-prefixed list; a class element type means a
        /// zero-terminated list of tagged objects. This matches the choice made in
        /// GetCollectionElementWriter.
        /// </summary>
        internal static TagMap.ElementRead GetCollectionElementReader(TagMap.Element e)
        {
            var element_type = e.GetElementType();
            var valueread = TryGetValueReader(element_type);
            return valueread != null ? (s, _e) => DeserializeValueCollection(s, _e, valueread)
            :  element_type.IsClass ? DeserializeObjectCollection
            :  throw new NotSupportedException("E4567-13: serializer collection element-type [" + element_type.FullName + "] was not supported.");
        }

        /// <summary>
        /// This uses the same precedence as GetElementWriter, so a member always resolves to a
        /// reader that consumes exactly what its writer produced.
        /// </summary>
        internal static TagMap.ElementRead GetElementReader(TagMap.Element e)
        {
            var attrs = GetElementAttributes(e);
            if (attrs.Serializer is Type stype)
                return (c, elt) => DeserializeCustom(c, elt, stype);

            return TryGetDefaultElementReader(e.Member.Type) is TagMap.ElementRead default_reader
                ? default_reader
                : typeof(System.Collections.IEnumerable).IsAssignableFrom(e.Member.Type)
                    ? GetCollectionElementReader(e)
                    : e.Member.Type.IsClass
                            ? DeserializeObject
                            : throw new NotSupportedException("E4450-19: serializer member-type [" + e.Member.Type.FullName + "] was not supported.");
        }
        #endregion [Deserialization]

        #region [Serialization Implementation]

        /// <summary>
        /// Only an attribute declared directly on the member counts, because inherit is false.
        /// Without an attribute, a default instance with a null Serializer is returned, so callers
        /// fall through to the built-in routines.
        /// </summary>
        static SerializerFlagsAttribute GetElementAttributes(TagMap.Element e)
            => e.Member.Info.GetCustomAttributes(typeof(SerializerFlagsAttribute), false).FirstOrDefault()
                  is SerializerFlagsAttribute attrs
                       ? attrs
                       : new SerializerFlagsAttribute(false, null);

        /// <summary>
        /// The header is 10 bytes: a uint magic value, then ushort major, ushort minor and a ushort
        /// zero. Nothing is written when the map has no version, so writer and reader must agree on
        /// HasVersion.
        /// </summary>
        void SerializeVersion(BinaryWriter writer)
        {
            if (Map.HasVersion)
            {
                writer.Write(HeaderMagic);
                writer.Write((ushort)Map.VersionMajor);
                writer.Write((ushort)Map.VersionMinor);
                writer.Write((ushort)0);
            }
        }

        /// <summary>
        /// Zero is the end-of-object and end-of-list marker, so a non-positive tag is refused
        /// before anything is written.
        /// </summary>
        static void SerializeTag(BinaryWriter writer, int tag)
        {
            Check(0 < tag, "E4450-10: invalid tag."); // tag zero reserved for sentinel.
            writer.WriteVarInt32(tag);
        }

        /// <summary>
        /// The stream carries no member names, so the position and tag of each element are all a
        /// reader has. Each element writer decides for itself whether to emit its tag, which lets
        /// default values take no space.
        /// </summary>
        static void Serialize(SerializationContext context, TagMap.Descriptor descriptor, object argument)
        {
            var writer = context.Writer;
            SerializeTag(writer, descriptor.Tag);
            foreach (var elt in descriptor.Elements)
            {
                var element_value = elt.Member.GetValue(argument);
                elt.Write(context, elt, element_value);
            }
            // DeserializeObject stops reading members when it reads this zero.
            writer.Write((byte)0); // descriptor element end marker.
        }

        /// <summary>
        /// Strings are trimmed, and null, empty or whitespace-only strings count as absent. For
        /// example, "  ab " is written as "ab", while "   " writes nothing and throws if the
        /// element is not optional.
        /// </summary>
        static void SerializeString(SerializationContext context, TagMap.Element element, object value)
        {
            var writer = context.Writer;
            if (value is string v)
            {
                v = NormalizeString(v);
                if (v != null)
                {
                    SerializeTag(writer, element.Tag);
                    writer.Write(v);
                    return;
                }
            }
            if (!element.Optional)
            {
                ThrowElementRequired(context, element);
            }
        }

        /// <summary>
        /// Convert.ToInt32 works on the boxed enum whatever its underlying type. A zero value is
        /// left out and, unlike Int32, never causes a required-element error.
        /// </summary>
        static void SerializeEnum(SerializationContext context, TagMap.Element element, object value)
        {
            var writer = context.Writer;
            var v = Convert.ToInt32(value);
            if (v != 0)
            {
                SerializeTag(writer, element.Tag);
                writer.WriteVarInt32(v);
            }
        }

        /// <summary>
        /// Zero is left out of the stream; a zero in a non-optional element throws
        /// DataElementRequiredException, which the Int64 and floating-point writers do not do.
        /// </summary>
        static void SerializeInt32(SerializationContext context, TagMap.Element element, object value)
        {
            var writer = context.Writer;
            if (value is int v)
            {
                if (v != 0)
                {
                    SerializeTag(writer, element.Tag);
                    writer.WriteVarInt32(v);
                }
                else if (!element.Optional)
                    ThrowElementRequired(context, element);
            }
            else
                throw new ArgumentException("E4450-07: serializer expected 'int' argument.");
        }

        /// <summary>
        /// Only true is written, as tag plus byte 1. False writes nothing, so on read the member
        /// keeps its constructor value.
        /// </summary>
        static void SerializeBoolean(SerializationContext context, TagMap.Element element, object value)
        {
            var writer = context.Writer;
            if (value is bool v)
            {
                if (v)
                {
                    SerializeTag(writer, element.Tag);
                    writer.Write((byte)(v ? 1 : 0));
                }
            }
            else
                throw new ArgumentException("E4451-09: serializer expected 'bool' argument.");
        }

        /// <summary>
        /// A null buffer is absent, while an empty array is non-null and is still written with its
        /// tag.
        /// </summary>
        static void SerializeBuffer(SerializationContext context, TagMap.Element element, object argument)
        {
            var writer = context.Writer;
            var value = argument is byte[] v ? v
                      : argument == null ? null
                      : throw new ArgumentException("E4450-08: serializer expected buffer argument.");
            if (value != null)
            {
                SerializeTag(writer, element.Tag);
                writer.WriteVarBuffer(value);
            } 
            else if (!element.Optional)
            {
                throw new Exceptions.DataElementRequiredException("E4266-21: element " + element.Member.Name.Quote() + " required.");
            }
        }

        /// <summary>
        /// Nonzero values are written as a variable-length integer after the tag. Zero is left out
        /// of the stream even for required elements.
        /// </summary>
        static void SerializeInt64(SerializationContext context, TagMap.Element element, object value)
        {
            var writer = context.Writer;
            if (value is long v)
            {
                if (v != 0)
                {
                    SerializeTag(writer, element.Tag);
                    writer.WriteVarInt64(v);
                }
            }
            else
                throw new ArgumentException("E4450-07: serializer expected long argument.");
        }

        /// <summary>
        /// Only Ticks is written, as a fixed eight-byte long, so Kind is not stored.
        /// DeserializeDateTime always restores the value as Utc, whatever Kind it had when written.
        /// </summary>
        static void SerializeDateTime(SerializationContext context, TagMap.Element element, object value)
        {
            var writer = context.Writer;
            if (value is DateTime v)
            {
                if (default(DateTime) != v)
                {
                    SerializeTag(writer, element.Tag);
                    writer.Write(v.Ticks);
                }
            }
            else
                throw new Exceptions.DataElementTypeException("E4451-08: serializer expected DateTime argument.");
        }

        /// <summary>
        /// Zero is left out; any other value goes through BinaryWriter.Write(decimal), which
        /// DeserializeDecimal reads back with ReadDecimal.
        /// </summary>
        static void SerializeDecimal(SerializationContext context, TagMap.Element element, object value)
        {
            var writer = context.Writer;
            if (value is decimal v)
            {
                if (0M != v)
                {
                    SerializeTag(writer, element.Tag);
                    writer.Write(v);
                }
            }
            else
                throw new Exceptions.DataElementTypeException("E4451-08: serializer expected DateTime argument.");
        }

        /// <summary>
        /// Only an exact 0F is left out. The value is written as a four-byte float after the tag.
        /// </summary>
        static void SerializeFloat(SerializationContext context, TagMap.Element element, object value)
        {
            var writer = context.Writer;
            if (value is float v)
            {
                if (0F != v)
                {
                    SerializeTag(writer, element.Tag);
                    writer.Write(v);
                }
            }
            else
                throw new Exceptions.DataElementTypeException("E4567-04: serializer expected float argument.");
        }

        /// <summary>
        /// Only an exact 0D is left out. The value is written as an eight-byte double after the
        /// tag.
        /// </summary>
        static void SerializeDouble(SerializationContext context, TagMap.Element element, object value)
        {
            var writer = context.Writer;
            if (value is double v)
            {
                if (0D != v)
                {
                    SerializeTag(writer, element.Tag);
                    writer.Write(v);
                }
            }
            else
                throw new Exceptions.DataElementTypeException("E4567-05: serializer expected double argument.");
        }

        /// <summary>
        /// The element tag is followed by the nested object's own descriptor tag, chosen by runtime
        /// type. So a subclass instance is written as itself, and DeserializeObject(context,
        /// element) reads that second tag.
        /// </summary>
        static void SerializeObject(SerializationContext context, TagMap.Element element, object value)
        {
            var writer = context.Writer;
            if (value != null)
            {
                SerializeTag(writer, element.Tag);
                var value_desc = context.Map.GetDescriptor(value.GetType());
                Serialize(context, value_desc, value);
            }
            else if (!element.Optional)
                throw new Exceptions.DataElementRequiredException("E4450-09: CUBE element " + element.Member.Name.Quote() + " required.");
        }

        /// <summary>
        /// The tag and closing zero are written even for a null or empty collection, so the reader
        /// always finds the zero. Each item is written by Serialize, with its own descriptor tag
        /// and end marker, so items of mixed classes are kept apart.
        /// </summary>
        static  void SerializeObjectCollection(SerializationContext context, TagMap.Element element, object value)
        {
            SerializeTag(context.Writer, element.Tag);
            if (value is System.Collections.IEnumerable ili)
            {
                foreach (var v in ili)
                {
                    var type = v.GetType();
                    var value_desc = context.Map.GetDescriptor(type);
                    Serialize(context, value_desc, v);
                }
            }
            else if (value == null)
            {
                if (!element.Optional)
                    ThrowElementRequired(context, element);
            }
            else
                throw new Exceptions.DataElementTypeException("E4451-10: expected enumerable datatype.");
            // DeserializeObjectCollection stops here, because no descriptor tag can be zero.
            context.Writer.Write((byte)0); // end of list sentinel.
        }

        /// <summary>
        /// The items are copied to an array first so that the count can be written before them. A
        /// null container is written as count 0.
        /// </summary>
        static void SerializeValueCollection(SerializationContext context, TagMap.Element element, object container, ValueWrite writer)
        {
            object[] array = null;
            if (container is System.Collections.IEnumerable)
                array = (container as System.Collections.IEnumerable).Cast<object>().ToArray();
            else if (container != null)
                throw new Exceptions.DataElementTypeException("E4567-12: expected enumerable datatype.");
            array ??= new object[0]; // empty array if no container.
            SerializeTag(context.Writer, element.Tag);
            context.Writer.WriteVarInt32(array.Length);
            foreach (var value in array) 
            {
                writer(context, value);
            }
        }
        #endregion [Serialization Implementation]

        #region [Deserialization Implementation]

        /// <summary>
        /// After the 10 header bytes are consumed, only magic and major are compared. Minor and
        /// spare are read to move past them, so streams that differ only in minor version are
        /// accepted.
        /// </summary>
        void DeserializeVersion(BinaryReader reader)
        {
            if (Map.HasVersion)
            {
                var magic = reader.ReadUInt32();
                var major = reader.ReadUInt16();
                var minor = reader.ReadUInt16();
                var spare = reader.ReadUInt16();
                if (magic != HeaderMagic)
                    throw new Exceptions.SerializerVersionException("E5187-05: decoding header mismatch: magic does not match the expected.");
                if (major != Map.VersionMajor)
                    throw new Exceptions.SerializerVersionException("E5187-05: decoding protocol version mismatch.");
            }
        }

        /// <summary>
        /// Every tag, whether for a descriptor, a member or the terminating zero, is read with this
        /// one variable-length format.
        /// </summary>
        static int DeserializeTag(BinaryReader reader)
            => reader.ReadVarInt32();


        /// <summary>
        /// The root tag is looked up in the map. An unknown tag is logged, then thrown as
        /// InvalidTagException before anything is created.
        /// </summary>
        protected static object Deserialize(SerializationContext context)
        {
            var tag = DeserializeTag(context.Reader);
            TagMap.Descriptor desc;
            if ((desc = context.Map.GetDescriptor(tag)) == null)
            {
                // The D3 format pads the tag to three digits; for example, tag 7 appears as "007".
                Warning(true, "M4451-14: RC <" + tag.ToString("D3") + "> not found.");
                throw new Exceptions.InvalidTagException("E4451-15: member tag " + tag + " ");
            }

            return DeserializeObject(context, desc);
        }

        /// <summary>
        /// The container type must have a parameterless constructor for Activator.CreateInstance.
        /// Members missing from the stream are never set, so they keep their constructor values.
        /// </summary>
        static object DeserializeObject(SerializationContext context, TagMap.Descriptor d)
        {
            var reader = context.Reader;
            // on entry reader is already positioned past tag, so can begin immediate elements.
            var container = Activator.CreateInstance(d.ContainerType);
            int t; // next tag.
            // Each pass reads a member tag and dispatches to that element's reader. The loop ends
            // at the zero written by Serialize, and an unknown member tag throws, so the reader's
            // map must know every tag the writer emitted.
            while(0 != (t = DeserializeTag(reader)))
            {
                if (d.Map.TryGetValue(t, out var element))
                {
                    var value = element.Read(context, element);
                    element.Member.SetValue(container, value);
                }
                else
                    throw new Exceptions.InvalidTagException("E4450-18: serializer container [" + d.ContainerType.Name + "] member " + t + " not defined.");
            }

            return container;
        }

        /// <summary>
        /// The caller's loop has already read the element tag. What follows is the nested
        /// descriptor tag that SerializeObject wrote.
        /// </summary>
        static object DeserializeObject(SerializationContext context, TagMap.Element element)
        {
            var tag = DeserializeTag(context.Reader);   // element requested for deserialization will have its nested descriptor tag.
            var d = context.Map.GetDescriptor(tag);
            return DeserializeObject(context, d);
        }

        /// <summary>
        /// Each iteration reads one item's descriptor tag and the object behind it, until the
        /// closing zero. With no items, null is returned, not an empty list.
        /// </summary>
        static object DeserializeObjectCollection(SerializationContext context, TagMap.Element element)
        {
            int t;
            System.Collections.IList container = null;
            var member_type = element.GetElementType();
            var list_type = typeof(System.Collections.Generic.List<>).MakeGenericType(member_type);
            while (0 != (t = DeserializeTag(context.Reader)))
            {
                // lazy instantiation so that empty collection at end of input will be null collection in container '>0' tests or null collection.
                container = container ?? (System.Collections.IList) Activator.CreateInstance(list_type);   
                // The item's type comes from its own tag, not from the member's element type, so
                // items can be of different classes. They must still fit the List created for the
                // element type, or Add throws.
                var e_desc = context.Map.GetDescriptor(t);
                container.Add(DeserializeObject(context, e_desc));
            }
            return container;
        }

        /// <summary>
        /// The count written by SerializeValueCollection says how many times valuereader is called.
        /// A count of 0 returns null, so an empty collection comes back as null.
        /// </summary>
        static object DeserializeValueCollection(SerializationContext context, TagMap.Element element, ValueRead valuereader)
        {
            System.Collections.IList container = null;
            var member_type = element.GetElementType();
            var list_type = typeof(System.Collections.Generic.List<>).MakeGenericType(member_type);
            // If the count is negative, the loop body never runs, and the method returns null as
            // it does for 0.
            int count = context.Reader.ReadVarInt32();
            while (0 < count--)
            {
                // lazy instantiation so that empty collection at end of input will be null collection in container '>0' tests or null collection.
                container = container ?? (System.Collections.IList)Activator.CreateInstance(list_type);
                container.Add(valuereader(context));
            }
            return container;
        }

        static object DeserializeBuffer(SerializationContext context, TagMap.Element element)
            => context.Reader.ReadVarBuffer();

        static object DeserializeEnum(SerializationContext context, TagMap.Element element)
            => context.Reader.ReadVarInt32();

        static object DeserializeInt64(SerializationContext context, TagMap.Element element)
            => context.Reader.ReadVarInt64();

        /// <summary>
        /// The eight bytes are read as a plain long, matching v.Ticks in SerializeDateTime. Kind is
        /// set to Utc because it was not stored.
        /// </summary>
        static object DeserializeDateTime(SerializationContext context, TagMap.Element element)
        {
            var time = context.Reader.ReadInt64();
            return new DateTime(time, DateTimeKind.Utc);
        }

        static object DeserializeInt32(SerializationContext context, TagMap.Element element)
            => context.Reader.ReadVarInt32();

        /// <summary>
        /// Any nonzero byte reads as true, although SerializeBoolean only ever writes 1.
        /// </summary>
        static object DeserializeBoolean(SerializationContext context, TagMap.Element element)
            => context.Reader.ReadByte() != 0;

        static object DeserializeString(SerializationContext context, TagMap.Element element)
            => context.Reader.ReadString();

        static object DeserializeDecimal(SerializationContext context, TagMap.Element element)
            => context.Reader.ReadDecimal();

        static object DeserializeFloat(SerializationContext context, TagMap.Element element)
            => context.Reader.ReadSingle();

        static object DeserializeDouble(SerializationContext context, TagMap.Element element)
            => context.Reader.ReadDouble();

        #endregion [Deserialization Implementation]

        #region [Custom Serializer Support]

        /// <summary>
        /// A new instance is created on every call, so the custom type needs a public parameterless
        /// constructor. It must also implement IBinarySerializerMethod, or the cast throws.
        /// </summary>
        static IBinarySerializerMethod GetCustomSerializer(Type stype)
            => (IBinarySerializerMethod)Activator.CreateInstance(stype);

        /// <summary>
        /// The element tag is always written, even for a null value. The custom serializer decides
        /// what follows and must write exactly what its Deserialize reads.
        /// </summary>
        static void SerializeCustom(SerializationContext c, TagMap.Element elt, object v, Type stype)
        {
            SerializeTag(c.Writer, elt.Tag);
            GetCustomSerializer(stype).Serialize(c, elt, v);
        }

        /// <summary>
        /// The element tag has already been consumed by the DeserializeObject loop, so the custom
        /// reader starts at its own payload.
        /// </summary>
        static object DeserializeCustom(SerializationContext c, TagMap.Element elt, Type stype)
            => GetCustomSerializer(stype).Deserialize(c, elt);
        #endregion [Custom Serializer Support]

        #region [Serialization helpers]

        /// <summary>
        /// Null and whitespace-only input both become null, which SerializeString treats as absent.
        /// Any other string loses its leading and trailing whitespace.
        /// </summary>
        static string NormalizeString(string argument)
            => string.IsNullOrWhiteSpace(argument) 
                ? null
                : argument.Trim();

        /// <summary>
        /// This is declared with a void expression body so the call reads as a statement in each
        /// writer. Because it always throws, nothing after the call runs.
        /// </summary>
        static void ThrowElementRequired(SerializationContext context, TagMap.Element element)
            => throw new Exceptions.DataElementRequiredException("E4451-10: element " + element.Name.Quote() + " required.");
        #endregion [Serialization helpers]
    }
    /// <summary>
    /// This carries the map plus either a writer or a reader, depending on the constructor used.
    /// The other property stays null, so a context built for writing cannot be used for reading.
    /// </summary>
    public class SerializationContext: IDisposable
    {
        public BinaryWriter Writer
        {
            get;
        }

        public BinaryReader Reader
        {
            get;
        }

        public SerializationTagMap Map
        {
            get;
        }

        public SerializationContext(SerializationTagMap map, BinaryWriter writer)
        {
            Map = map;
            Writer = writer;
        }

        public SerializationContext(SerializationTagMap map, BinaryReader reader)
        {
            Map = map;
            Reader = reader;
        }

        /// <summary>
        /// Dispose is empty, so the using blocks in the entry points never close the caller's
        /// writer, reader or stream.
        /// </summary>
        public void Dispose()
        {
        }
    }
