/*
 * Turns a stream locator into a compact binary record and back. ConvertToLocatorData walks the
 * locator's read instructions, flattens nested locators into repository segments and drops
 * repository URIs that match the enclosing context. SerializeLocatorData then writes a version
 * byte, a presence bitmap and only the flagged fields; segments repeat the bitmap-plus-fields
 * scheme and may embed a whole nested locator. Deserialization reverses this and hands the result
 * to a LocatorFactory built on DefaultRepository. A thread-local stack of SerializationContext
 * objects carries the repository URI implied in the current scope, and contexts must be pushed and
 * popped in nested order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Common;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.Serialization;
using DORLERIA.Streams.Caching;
using DORLERIA.Diagnostics;

namespace DORLERIA.Streams
{
    public class LocatorSerializer
    {
        //========
        // Context

        protected abstract class SerializationContext : IDisposable
        {
            /// <summary>
            /// One stack per thread: each new context records the previous top as Parent and
            /// becomes the top, and Dispose restores Parent. Contexts must be disposed in reverse
            /// creation order, as nested using blocks do, or the top is left pointing at a disposed
            /// context.
            /// </summary>
            private static ThreadLocal<SerializationContext> _current = new ThreadLocal<SerializationContext>();
            public SerializationContext() { Parent = _current.Value; _current.Value = this; }
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
            protected virtual void Dispose(bool disposing)
            {
                _current.Value = Parent;
            }
            /// <summary>
            /// Null when no context is active on this thread.
            /// </summary>
            public static SerializationContext Current => _current.Value;
            /// <summary>
            /// The repository URI implied in the current scope; the base property is never
            /// assigned, so it is null unless a subclass overrides it.
            /// </summary>
            public virtual string RepositoryURI { get; }
            public SerializationContext Parent { get; }
        }
        /// <summary>
        /// Implies the serializer's DefaultRepository location, read at each access, so it is null
        /// while no default repository is set.
        /// </summary>
        private class DefaultSerializationContext : SerializationContext
        {
            public DefaultSerializationContext(LocatorSerializer serializer)
            {
                Serializer = serializer;
            }
            protected LocatorSerializer Serializer { get; }
            public override string RepositoryURI => Serializer.DefaultRepository?.Location;
        }
        /// <summary>
        /// Implies a fixed URI given at construction; it is active while the segments of one
        /// locator are converted.
        /// </summary>
        private class RepositorySerializationContent : SerializationContext
        {
            public RepositorySerializationContent(string repositoryuri)
            {
                RepositoryURI = repositoryuri;
            }
            public override string RepositoryURI { get; }
        }
        /// <summary>
        /// Top of the current thread's stack; GetEffectiveRepositoryURI dereferences it, so it
        /// needs an active context.
        /// </summary>
        protected SerializationContext Context => SerializationContext.Current;

        //==========
        // Properties

        public LocatorSerializer()
        {
        }
        /// <summary>
        /// True when class tracing for locator serialization is enabled; it is evaluated on each
        /// access.
        /// </summary>
        public bool Verbose => Common.ClassTrace.IsTraceEnabled(typeof(DORLERIAStreamLocatorSerializationTraceFlag));

        /// <summary>
        /// Calls to Trace are dropped, arguments included, unless the calling code is built with
        /// VERBOSE defined; when they are kept, nothing is logged unless condition is true.
        /// </summary>
        [Conditional("VERBOSE")]
        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Common.Log.Create(Common.LogSeverity.network).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }
        protected void Check(bool condition, string message = null)
        {
            // Throws ApplicationException with the given message, or a generic one; used for the
            // format, range and length checks in this class.
            if (!condition) { throw new ApplicationException(message ?? "M4256-03: CHECK: [LocatorSerializer]."); }
        }

        //======
        // Setup

        public LocatorSerializer WithDefaultRepository(IRepositoryLocator repository)
        {
            // Returns this so setup can be chained; the repository is used to elide a matching
            // locator URI when serializing and to resolve locators when deserializing.
            DefaultRepository = repository;
            return this;
        }

        //==================
        // Public operations

        public void Serialize(IStreamLocator locator, System.IO.Stream destination)
        {
            // Two stages: build the flat LocatorData with its URIs elided, then write it.
            LocatorData locatordata = ConvertToLocatorData(locator);
            SerializeLocatorData(locatordata, destination);
        }
        public void Serialize(LocatorData data, System.IO.Stream destination)
        {
            SerializeLocatorData(data, destination);
        }
        public byte[] SerializeToArray(IStreamLocator locator)
        {
            byte[] storage;
            // The record is written into a pooled buffer and copied out before the buffer is
            // released on dispose.
            using (CacheStream workingbuffer = CacheStreamManager.Instance.Allocate())
            {
                Serialize(locator, workingbuffer);
                storage = workingbuffer.ToArray();
            }
            return storage;
        }
        public IStreamLocator Deserialize(System.IO.Stream source)
        {
            LocatorData locatordata = DeserializeLocatorData(source);
            // Serialization always sets the SegmentMap bit, so a record without a segment list is
            // rejected here.
            Check(locatordata.Segments != null);
            // The factory receives DefaultRepository, the same repository whose URI may have been
            // elided on write.
            LocatorFactory factory = new LocatorFactory(DefaultRepository);
            return factory.Load(locatordata);
        }
        public IStreamLocator Deserialize(byte[] source)
        {
            // The memory stream wraps the caller's array; the stream overload then copies it again
            // into a pooled buffer.
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream(source))
            {
                return Deserialize(stream);
            }
        }
        public LocatorData DeserializeLocatorData(System.IO.Stream source)
        {
            LocatorData locatordata;
            using (CacheStream workingbuffer = CacheStreamManager.Instance.Allocate())
            using (SerializationReader reader = new SerializationReader(workingbuffer))
            {
                // The source is copied from its current position to its end and then rewound, so
                // the reader works on a seekable stream with a known Length; the segment-count
                // check relies on Length and Position.
                source.CopyTo(workingbuffer);
                workingbuffer.Position = 0;
                locatordata = DeserializeLocatorData(reader);
            }
            return locatordata;
        }
        public int GetSerializedLength(IStreamLocator locator)
        {
            int length;
            // Measures by writing the full record to a scratch buffer, so it costs as much as a
            // real serialization.
            using (CacheStream workingbuffer = CacheStreamManager.Instance.Allocate())
            {
                Serialize(locator, workingbuffer);
                // Guards the int cast below: a record of int.MaxValue bytes or more fails the
                // check.
                Check(workingbuffer.Length < int.MaxValue);
                length = (int)workingbuffer.Length;
            }
            return length;
        }

        //================
        // Public contents

        public IRepositoryLocator DefaultRepository { get; private set; }
        /// <summary>
        /// Enum values cached once per process in the sorted order that Enum.GetValues returns;
        /// only segment decoding uses this cache, and the other loops call Enum.GetValues each
        /// time.
        /// </summary>
        private static readonly Lazy<SegmentCode[]> _segmentcodes = new Lazy<SegmentCode[]>(() => ((SegmentCode[])Enum.GetValues(typeof(SegmentCode))).ToArray());
        private static SegmentCode[] SegmentCodes => _segmentcodes.Value;

        //===================
        // Conversion: Locator

        public LocatorData ConvertToLocatorData(IStreamLocator locator)
        {
            LocatorData locatordata;
            // Read once and used both as the stored length and as the end of the read range.
            long contentlength = locator.ContentLength;
            // The outer context implies the default repository, so the locator's own URI is
            // dropped when it equals DefaultRepository's location or is ".".
            using (new DefaultSerializationContext(this))
            {
                locatordata = new LocatorData();
                locatordata.RepositoryURI = GetEffectiveRepositoryURI(locator.Repository?.Location);
                locatordata.ContentKey = locator.ContentKey;
                locatordata.ContentLength = contentlength;
                // The inner context implies the locator's repository, so segments stored in that
                // same repository carry no URI of their own.
                using (new RepositorySerializationContent(locator.Repository?.Location))
                {
                    // ToArray must stay inside this block: ConvertSegment is a lazy iterator that
                    // reads Context while it is enumerated, and enumerating after the using ends
                    // would compare URIs against the wrong context. One read instruction may
                    // expand to several segments.
                    locatordata.Segments = locator.Read(0, contentlength).SelectMany(ConvertSegment).ToArray();
                }
            }
            return locatordata;
        }
        /// <summary>
        /// Returns null when argument equals the current context's URI or is ".", and argument
        /// unchanged otherwise. Example: with context URI "A", both "A" and "." give null, "B"
        /// gives "B", and null stays null.
        /// </summary>
        private string GetEffectiveRepositoryURI(string argument)
        {
            if (argument != Context.RepositoryURI && argument != ".")
            {
                return argument;
            }
            return null;
        }

        //=================
        // Conversion: Segment

        private IEnumerable<SegmentData> ConvertSegment(Common.Segmentation.ReadInstruction<StreamSegment> ri)
        {
            // A null content marks a gap and yields nothing, a repository segment yields one
            // record, and a locator segment recurses, so the output holds only repository
            // segments; any other segment type throws.
            if (ri.Content == null) { /*iterator: exit*/ yield break; }
            else if (ri.Content is Segments.RepositorySegment rseg)
            {
                // Built from the read instruction; only its URI is then rewritten against the
                // current context.
                SegmentData serialized = new SegmentData(ri);
                // Tolerate extra empty repository URI's
                serialized.RepositoryURI = GetEffectiveRepositoryURI(serialized.RepositoryURI);
                yield return serialized;
            }
            else if (ri.Content is Segments.LocatorSegment lseg)
            {
                // Reads only the slice of the inner locator that this instruction covers, from
                // ri.ContentOffset for ri.Length bytes. With ri.ContentOffset 0x40, an inner
                // instruction at 0x60 has 0x60 - 0x40 = 0x20 as its slice-relative offset.
                foreach (var inner in lseg.Locator.Read(ri.ContentOffset, ri.Length))
                {
                    // Inner file offsets are taken relative to the slice; adding the outer offset
                    // makes them absolute, e.g. 0x100 + 0x20 = 0x120.
                    var segment = new Common.Segmentation.ReadInstruction<StreamSegment>(ri.FileOffset + (inner.FileOffset - ri.ContentOffset), inner.Length, inner.Content, inner.ContentOffset);
                    // Recursion handles locators nested at any depth, and each level is re-based
                    // the same way.
                    foreach (SegmentData serialized in ConvertSegment(segment))
                    {
                        yield return serialized;
                    }
                }
            }
            else
            {
                throw new System.NotSupportedException("E4256-02: serializer segment [" + (ri.Content?.ToString()) + "] was not supported.");
            }
        }

        //=============
        // Persistence
        //
        // Layout of LocatorData
        //
        //      [locatorFormat         ]   1 byte
        //      [locatorBitmap         ]   varlen[0..n]
        //      Fields in FieldBitmap order:
        //          [ContentKey        ]   varlen[0..n]
        //          [ContentLength     ]   varint[n]
        //          [RepositoryURI     ]   varlen[0..n]
        //          [Segments          ]
        //              [segmentCount  ]   varint[n]
        //              [ ...Segment...]
        //

        private void SerializeLocatorData(LocatorData locator, System.IO.Stream destination)
        {
            // The writer leaves destination open, and disposing it flushes the buffered bytes into
            // destination.
            using (var writer = new SerializationWriter(destination))
            {
                SerializeLocatorData(writer, locator);
            }
        }

        //-----------
        // Serialize: Locator

        private void SerializeLocatorData(SerializationWriter writer, LocatorData locator)
        {
            // A field is written only when its bit is set, and the reader decides what to read
            // from the same bits.
            ElementBitmap bitmap = new ElementBitmap();
            // Format version; DeserializeLocatorData rejects any other value.
            writer.Write((byte)1);
            bitmap[ElementCode.ContentKey]      = (locator.ContentKey != null);
            // Zero or negative lengths are not written and stay unset on read.
            bitmap[ElementCode.ContentLength]   = (0 < locator.ContentLength);
            // "." is treated like null: it is not written, so it reads back as null.
            bitmap[ElementCode.RepositoryURI]   = (locator.RepositoryURI != null && locator.RepositoryURI != ".");
            // Always set, so an empty array is written as a zero count; Deserialize depends on
            // this bit.
            bitmap[ElementCode.SegmentMap]      = true;
            writer.WriteBuffer(bitmap.GetBytes());
            // Fields follow ElementCode's numeric order from Enum.GetValues, not the order of the
            // case labels. The reader iterates the same way, so renumbering ElementCode changes
            // the wire format.
            foreach (ElementCode code in ((ElementCode[])Enum.GetValues(typeof(ElementCode))).Where(e => bitmap[e]))
            {
                switch (code)
                {
                case ElementCode.ContentKey:
                    writer.WriteBuffer(locator.ContentKey);
                    break;
                case ElementCode.ContentLength:
                    writer.WriteVarInteger(locator.ContentLength);
                    break;
                case ElementCode.RepositoryURI:
                    writer.Write(locator.RepositoryURI);
                    break;
                case ElementCode.SegmentMap:
                    // Segments must be non-null here because this bit is always set.
                    writer.WriteVarInteger(locator.Segments.Length);
                    foreach (SegmentData segment in locator.Segments)
                    {
                        SerializeSegmentData(writer, segment);
                    }
                    break;
                default:
                    throw new NotSupportedException("E4256-18: element [" + code.ToString() + "] was not supported.");
                }
            }
        }

        //-------------
        // Deserialize: Locator

        private LocatorData DeserializeLocatorData(SerializationReader reader)
        {
            // Nested locators recurse through DeserializeSegmentData, so very deep input throws
            // InsufficientExecutionStackException instead of overflowing the stack.
            RuntimeHelpers.EnsureSufficientExecutionStack();
            Check(reader.ReadByte() == 1, "E4256-04: incompatible locator format version.");
            LocatorData locator = new LocatorData();
            ElementBitmap bitmap = new ElementBitmap(reader.ReadBuffer());
            foreach (ElementCode code in ((ElementCode[])Enum.GetValues(typeof(ElementCode))).Where(e => bitmap[e]))
            {
                switch (code)
                {
                case ElementCode.ContentKey:
                    locator.ContentKey = reader.ReadBuffer();
                    break;
                case ElementCode.ContentLength:
                    locator.ContentLength = reader.ReadVarInteger();
                    break;
                case ElementCode.RepositoryURI:
                    locator.RepositoryURI = reader.ReadString();
                    break;
                case ElementCode.SegmentMap:
                    long segmentcount = reader.ReadVarInteger();
                    // Every segment takes at least one byte, its bitmap length prefix, so a count
                    // larger than the bytes left cannot be valid; this bounds the allocation
                    // before the int cast.
                    Check(0 <= segmentcount && segmentcount <= reader.BaseStream.Length - reader.BaseStream.Position, "E4256-19: segment count out of range.");
                    // ToArray runs the reads in sequence, one segment after another from the
                    // stream.
                    locator.Segments = (from _ in Enumerable.Range(0, (int)segmentcount) select DeserializeSegmentData(reader)).ToArray();
                    break;
                default:
                    throw new NotSupportedException("E4262-39: element [" + code.ToString() + "] was not supported.");
                }
            }
            // A locator with a nonzero ContentLength needs at least one segment; Segments may be
            // null only when ContentLength is 0.
            Check((locator.ContentLength == 0) || 0 < (locator.Segments?.Length ?? 0), "E4256-15: non-empty segment list required.");
            return locator;
        }

        //-----------
        // Serialize: Segment

        private void SerializeSegmentData(SerializationWriter writer, SegmentData segment)
        {
            SegmentBitmap bitmap = new SegmentBitmap();

            // Changes the caller's SegmentData: a Content-format segment with ContentLength 0 gets
            // FileLength copied in, so FileLength 0x2000 is also written as ContentLength 0x2000.
            // Other formats keep 0 and leave the field out. A debug entry is logged for every
            // zero-length segment.
            if (segment.ContentLength == 0)  // Not specified
            {
                Common.Log.CreateDebug().WithHeader("M4301-01: ContentLength = 0 (Format = " + segment.Format.ToString() + "):").WithFormattedData(segment).Submit();
                if (segment.Format == SegmentFormat.Content)  // Application default for encoding; do not encode explicitly
                {
                    segment.ContentLength = segment.FileLength;
                }
            }

            // Zero, negative and null values are left out and read back as defaults; only positive
            // offsets and lengths, non-null keys and nonzero enums are written.
            bitmap[SegmentCode.FileLength  ] = (0 < segment.FileLength);
            bitmap[SegmentCode.FileOffset  ] = (0 < segment.FileOffset);
            bitmap[SegmentCode.ContentKey  ] = (segment.ContentKey != null);
            bitmap[SegmentCode.ContentOffset ] = (0 < segment.ContentOffset);
            bitmap[SegmentCode.ContentLength ] = (0 < segment.ContentLength);
            bitmap[SegmentCode.StreamOffset] = (0 < segment.StreamOffset);
            bitmap[SegmentCode.StreamLength] = (0 < segment.StreamLength);
            bitmap[SegmentCode.StreamKey   ] = (segment.StreamKey != null);
            bitmap[SegmentCode.CompressionMethod] = (segment.Compression != 0);
            bitmap[SegmentCode.ProtectionMethod] = (segment.Protection != 0);
            bitmap[SegmentCode.RepositoryURI] = (segment.RepositoryURI != null);
            bitmap[SegmentCode.Locator     ] = (segment.Locator != null);
            bitmap[SegmentCode.Format] = (segment.Format != 0);

            writer.WriteBuffer(bitmap.GetBytes());

            // As with locators, SegmentCode's numeric order decides the wire order, so the order
            // of the cases below does not matter.
            foreach (SegmentCode code in ((SegmentCode[])Enum.GetValues(typeof(SegmentCode))).Where(e => bitmap[e]))
            {
                switch (code)
                {
                    case SegmentCode.Format:
                        writer.WriteVarInteger((int)segment.Format);
                        break;
                    case SegmentCode.FileOffset:
                        writer.WriteVarInteger(segment.FileOffset);
                        break;
                    case SegmentCode.FileLength:
                        writer.WriteVarInteger(segment.FileLength);
                        break;
                    case SegmentCode.ContentKey:
                        writer.WriteBuffer(segment.ContentKey);
                        break;
                    case SegmentCode.ContentOffset:
                        writer.WriteVarInteger(segment.ContentOffset);
                        break;
                    case SegmentCode.ContentLength:
                        writer.WriteVarInteger(segment.ContentLength);
                        break;
                    case SegmentCode.StreamOffset:
                        writer.WriteVarInteger(segment.StreamOffset);
                        break;
                    case SegmentCode.StreamLength:
                        writer.WriteVarInteger(segment.StreamLength);
                        break;
                    case SegmentCode.StreamKey:
                        writer.WriteBuffer(segment.StreamKey);
                        break;
                    case SegmentCode.CompressionMethod:
                        writer.WriteVarInteger((long)segment.Compression);
                        break;
                    case SegmentCode.ProtectionMethod:
                        writer.WriteVarInteger((long)segment.Protection);
                        break;
                    case SegmentCode.RepositoryURI:
                        writer.Write(segment.RepositoryURI);
                        break;
                    case SegmentCode.Locator:
                        // The nested locator is written in full, starting with its own version
                        // byte, inside this segment.
                        SerializeLocatorData(writer, segment.Locator);
                        break;
                    default:
                        throw new NotSupportedException("E4259-30: segment element " + code.ToString() + " was not supported.");
                }
            }
        }

        //-------------
        // Deserialize: Segment


        private SegmentData DeserializeSegmentData(SerializationReader reader)
        {
            // Fields that are not flagged keep the values of a new SegmentData.
            SegmentData segment = new SegmentData();
            SegmentBitmap bitmap = new SegmentBitmap(reader.ReadBuffer());
            // The cached SegmentCodes has the same order as the writer's Enum.GetValues loop.
            foreach (SegmentCode code in SegmentCodes.Where(e => bitmap[e]))
            {
                switch (code)
                {
                case SegmentCode.FileLength:
                    segment.FileLength = reader.ReadVarInteger();
                    break;
                case SegmentCode.Format:
                    segment.Format = (SegmentFormat)reader.ReadVarInteger();
                    break;
                case SegmentCode.FileOffset:
                    segment.FileOffset = reader.ReadVarInteger();
                    break;
                case SegmentCode.ContentKey:
                    segment.ContentKey = reader.ReadBuffer();
                    break;
                case SegmentCode.ContentOffset:
                    segment.ContentOffset = reader.ReadVarInteger();
                    break;
                case SegmentCode.ContentLength:
                    segment.ContentLength = reader.ReadVarInteger();
                    break;
                case SegmentCode.StreamOffset:
                    segment.StreamOffset = reader.ReadVarInteger();
                    break;
                case SegmentCode.StreamLength:
                    segment.StreamLength = reader.ReadVarInteger();
                    break;
                case SegmentCode.StreamKey:
                    segment.StreamKey = reader.ReadBuffer();
                    break;
                case SegmentCode.CompressionMethod:
                    segment.Compression = (CompressionMethod)reader.ReadVarInteger();
                    break;
                case SegmentCode.ProtectionMethod:
                    segment.Protection = (ProtectionMethod)reader.ReadVarInteger();
                    break;
                case SegmentCode.RepositoryURI:
                    segment.RepositoryURI = reader.ReadString(); 
                    break;
                case SegmentCode.Locator:
                    // Recursion for nested locators; DeserializeLocatorData checks the stack depth
                    // on entry.
                    segment.Locator = DeserializeLocatorData(reader);
                    break;
                default:
                    throw new NotSupportedException("E4256-17: segment element [" + code.ToString() + "] was not supported.");
                }
            }
            return segment;
        }

    }
}
