/*
 * Writes the supported contents to a stream as binary, reads them back, and wraps one content per
 * length-prefixed frame. WriteContent and ReadContent dispatch on the leading tag. Each type then
 * writes a presence bitmap of its nullable members, and only the present ones follow, so every
 * Write method and its Read twin must handle the same members in the same order. Record sets carry
 * their columns and then their records, whose values are coded by each column's data type. On
 * reading, typed records are rebuilt when the named type can be created locally, and MIRecord
 * items otherwise. The class keeps no state between calls.
 */
using Common;
using MIF.Converters;
using MIF.Data;
using MIF.Data.RecordSets;
using MIF.Exceptions;
using MIF.Reader;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MIF.Serialization
{
    /// <summary>
    /// Binary codec for the units exchanged between processes (<see cref="MIQuery"/>, <see cref="MIResult"/>,
    /// <see cref="MIStatus"/>, <see cref="MISourceParameters"/>). A content starts with a tag naming its type; nullable
    /// members are announced by a bitmap, counts are four-byte integers, tags and flags 7-bit encoded integers.
    /// A frame is a four-byte length followed by one content.
    /// </summary>
    public class MISerializer
    {
        /// <summary>
        /// Content tags as written on the wire. A reader meeting any other value fails with
        /// E4096-26, so these values must not change.
        /// </summary>
        private const int TagNull = 0;
        private const int TagQuery = 1;
        private const int TagResult = 2;
        private const int TagStatus = 3;
        private const int TagSourceParameters = 4;

        /// <summary>
        /// Size of the Int32 length written before each frame body.
        /// </summary>
        private const int FrameHeaderLength = 4;

        // Frames

        /// <summary>Appends one length-prefixed frame holding <paramref name="content"/> to the stream.</summary>
        public void SerializeFrame(object content, Stream output)
        {
            // The body is built in memory first because its length has to be written before it.
            byte[] body;
            using (var ms = new MemoryStream())
            {
                Serialize(content, ms);
                body = ms.ToArray();
            }
            // leaveOpen is true, so disposing the writer keeps the caller's stream open. For
            // example, a null content is the single tag byte 0, so its frame is the five
            // little-endian bytes 01 00 00 00 00.
            using (var writer = new BinaryWriter(output, Encoding.UTF8, true))
            {
                writer.Write(body.Length);
                writer.Write(body);
            }
        }

        /// <summary>Tells whether the buffer, read from its start, holds at least one whole frame.</summary>
        public bool IsFrameComplete(MemoryStream buffer)
        {
            // Uses Length rather than the capacity of the underlying array, and ignores Position:
            // the frame is always looked for at offset zero.
            var length = buffer.Length;
            if (length < FrameHeaderLength)
            {
                return false;
            }
            var bytes = buffer.GetBuffer();
            var declared = BitConverter.ToInt32(bytes, 0);
            // A negative length is rejected rather than treated as incomplete, since no amount of
            // further data would complete it.
            if (declared < 0)
            {
                throw new MIFrameSerializationException($"E4096-21: MI frame length [{declared}] was not valid.");
            }
            // Summed as a long so that a length near Int32.MaxValue cannot overflow. For example,
            // a declared length of 10 needs at least 14 bytes in the buffer.
            return FrameHeaderLength + (long)declared <= length;
        }

        /// <summary>Reads the frame at the start of the buffer and returns its content.</summary>
        public object DeserializeFrame(MemoryStream buffer)
        {
            // The buffer's position is not moved and the frame is not removed, so the next frame
            // can only be read once these bytes are dropped from the buffer.
            if (!IsFrameComplete(buffer))
            {
                throw new MIFrameSerializationException($"E4096-22: MI frame of {buffer.Length} bytes was incomplete.");
            }
            var declared = BitConverter.ToInt32(buffer.GetBuffer(), 0);
            // A read-only view over the same array, limited to the declared length. Content that
            // runs past it ends in EndOfStreamException, which Deserialize turns into E4096-24.
            using (var body = new MemoryStream(buffer.GetBuffer(), FrameHeaderLength, declared, false))
            {
                var result = Deserialize(body);
                // Bytes left unread inside the frame are reported as an error rather than skipped.
                if (body.Position != declared)
                {
                    throw new MIFrameSerializationException($"E4096-23: MI frame content ended at {body.Position} of {declared} bytes.");
                }
                return result;
            }
        }

        // Contents

        public void Serialize(object content, Stream output)
        {
            using (var writer = new BinaryWriter(output, Encoding.UTF8, true))
            {
                WriteContent(writer, content);
            }
        }

        /// <summary>
        /// Only running out of input becomes E4096-24; other exceptions, such as an unknown tag or
        /// data type, pass through unchanged.
        /// </summary>
        public object Deserialize(Stream input)
        {
            using (var reader = new MIReader(input, true))
            {
                try
                {
                    return ReadContent(reader);
                }
                catch (EndOfStreamException x)
                {
                    throw new MIFrameSerializationException("E4096-24: MI content was truncated.", x);
                }
            }
        }

        /// <summary>
        /// Dispatches on the runtime type, with the null case first, so a null content writes only
        /// tag 0. A type derived from one of these is written as its base type and read back as
        /// that base.
        /// </summary>
        private void WriteContent(BinaryWriter writer, object content)
        {
            switch (content)
            {
                case null:
                    writer.Write7BitEncodedInt(TagNull);
                    break;
                case MIQuery query:
                    writer.Write7BitEncodedInt(TagQuery);
                    WriteQuery(writer, query);
                    break;
                case MIResult result:
                    writer.Write7BitEncodedInt(TagResult);
                    WriteResult(writer, result);
                    break;
                case MIStatus status:
                    writer.Write7BitEncodedInt(TagStatus);
                    WriteStatus(writer, status);
                    break;
                case MISourceParameters parameters:
                    writer.Write7BitEncodedInt(TagSourceParameters);
                    // Bit 0 marks Key as present and bit 1 marks Tags, matching the order in which
                    // ReadContent tests them.
                    WriteBitmap(writer, parameters.Key, parameters.Tags);
                    WriteString(writer, parameters.Key);
                    if (parameters.Tags != null) WriteStringList(writer, parameters.Tags);
                    break;
                default:
                    throw new MIFrameSerializationException($"E4096-25: MI content [{content.GetType().Name}] was not supported.");
            }
        }

        private object ReadContent(MIReader reader)
        {
            var tag = reader.ReadTag();
            switch (tag)
            {
                case TagNull:
                    return null;
                case TagQuery:
                    return ReadQuery(reader);
                case TagResult:
                    return ReadResult(reader);
                case TagStatus:
                    return ReadStatus(reader);
                case TagSourceParameters:
                    var bitmap = reader.ReadBitmap();
                    var parameters = new MISourceParameters { Key = ReadString(reader, bitmap, 0) };
                    if (bitmap[1]) parameters.WithTags(reader.ReadStringList());
                    return parameters;
                default:
                    throw new MIFrameSerializationException($"E4096-26: MI content tag [{tag}] was not known.");
            }
        }

        // Query, status

        private void WriteQuery(BinaryWriter writer, MIQuery query)
        {
            // Bit 0 stands for Path and bit 1 for Filter. Fetch and Offset are always written,
            // between the path and the filter.
            WriteBitmap(writer, query.Path, query.Filter);
            // Only the segment names travel; ReadQuery wraps each name in a new MISegment.
            if (query.Path != null) WriteStringList(writer, query.Path.Select(s => s.Name).ToList());
            writer.Write(query.Fetch);
            writer.Write(query.Offset);
            WriteString(writer, query.Filter);
        }

        private MIQuery ReadQuery(MIReader reader)
        {
            var bitmap = reader.ReadBitmap();
            var query = new MIQuery();
            if (bitmap[0]) query.Path = reader.ReadStringList().Select(n => new MISegment(n)).ToList();
            query.Fetch = reader.ReadInt32();
            query.Offset = reader.ReadInt32();
            query.Filter = ReadString(reader, bitmap, 1);
            return query;
        }

        private void WriteStatus(BinaryWriter writer, MIStatus status)
        {
            WriteBitmap(writer, status.ProgramName, status.ProgramVersion, status.ProgramPackage);
            WriteString(writer, status.ProgramName);
            WriteString(writer, status.ProgramVersion);
            WriteString(writer, status.ProgramPackage);
            // Flags go as a 7-bit encoded integer, so small values take a single byte.
            writer.Write7BitEncodedInt((int)status.Flags);
            writer.Write(status.ProcessID);
            // ToBinary keeps the DateTimeKind, which FromBinary in ReadStatus restores.
            writer.Write(status.StartTime.ToBinary());
        }

        private MIStatus ReadStatus(MIReader reader)
        {
            var bitmap = reader.ReadBitmap();
            return new MIStatus
            {
                ProgramName = ReadString(reader, bitmap, 0),
                ProgramVersion = ReadString(reader, bitmap, 1),
                ProgramPackage = ReadString(reader, bitmap, 2),
                Flags = reader.ReadFlags<MIStatusFlags>(),
                ProcessID = reader.ReadInt32(),
                StartTime = DateTime.FromBinary(reader.ReadInt64()),
            };
        }

        // Result

        private void WriteResult(BinaryWriter writer, MIResult result)
        {
            // Bits 0 to 4 stand for ContainerPath, ErrorMessage, Origin, RecordSets and Results.
            // For example, a result holding only an error message sets only bit 1 and writes that
            // one string.
            WriteBitmap(writer, result.ContainerPath, result.ErrorMessage, result.Origin, result.RecordSets, result.Results);
            WriteString(writer, result.ContainerPath);
            WriteString(writer, result.ErrorMessage);
            WriteString(writer, result.Origin);
            if (result.RecordSets != null) WriteList(writer, result.RecordSets, WriteRecordSet);
            // Nested results are written recursively in the same layout, each with its own bitmap.
            if (result.Results != null) WriteList(writer, result.Results, WriteResult);
        }

        private MIResult ReadResult(MIReader reader)
        {
            var bitmap = reader.ReadBitmap();
            var result = new MIResult
            {
                ContainerPath = ReadString(reader, bitmap, 0),
                ErrorMessage = ReadString(reader, bitmap, 1),
                Origin = ReadString(reader, bitmap, 2),
            };
            if (bitmap[3]) result.RecordSets = reader.ReadList(ReadRecordSet);
            if (bitmap[4]) result.Results = reader.ReadList(ReadResult);
            return result;
        }

        // Record sets

        /// <summary>
        /// Columns travel without their accessors, identified by the record type's assembly-qualified name; typed items
        /// are written field by field in column order, like untyped <see cref="MIRecord"/> items.
        /// </summary>
        private void WriteRecordSet(BinaryWriter writer, MIRecordSet rs)
        {
            var descriptor = rs.Descriptor;
            var type = descriptor?.RecordType;
            // An identifier the descriptor already carries wins over the type name, so a
            // descriptor that was read back untyped is passed on under the sender's identifier.
            var typeid = descriptor?.TypeIdentifier ?? type?.AssemblyQualifiedName;
            // Without a descriptor there are no columns, so each item must be an MIRecord and
            // writes only an empty bitmap.
            var fields = descriptor?.Fields ?? new List<MIColumn>();

            // Bits: 0 Path, 1 descriptor, 2 type identifier, 3 Items. The columns follow only when
            // bit 1 is set.
            WriteBitmap(writer, rs.Path, descriptor, typeid, rs.Items);
            WriteString(writer, rs.Path);
            // Flags, TotalCount and Offset are always written, whether or not the other members
            // are present.
            writer.Write7BitEncodedInt((int)rs.Flags);
            writer.Write(rs.TotalCount);
            writer.Write(rs.Offset);
            if (descriptor != null)
            {
                WriteString(writer, typeid);
                WriteList(writer, fields, WriteColumn);
            }
            if (rs.Items != null)
            {
                // Every item is written against the same column list, in its order, which the
                // reader needs to decode the values.
                WriteList(writer, rs.Items, (w, item) => WriteRecord(w, type, fields, item));
            }
        }

        private MIRecordSet ReadRecordSet(MIReader reader)
        {
            var bitmap = reader.ReadBitmap();
            var rs = new MIRecordSet
            {
                Path = ReadString(reader, bitmap, 0),
                Flags = reader.ReadFlags<MIRecordSetFlags>(),
                TotalCount = reader.ReadInt32(),
                Offset = reader.ReadInt32(),
            };
            // Columns are read before the items because each value's encoding depends on its
            // column's data type.
            if (bitmap[1])
            {
                var typeid = ReadString(reader, bitmap, 2);
                var fields = reader.ReadList(ReadColumn);
                // A missing or unknown identifier, or a type that cannot be created, yields null,
                // and the untyped descriptor then keeps the sent identifier and columns.
                var type = ResolveRecordType(typeid);
                // A record type known here gives back typed items with the local descriptor (and its accessors).
                rs.Descriptor = type != null
                    ? MIDescriptorFactory.Instance.GetDescriptor(type)
                    : new MIRecordDescriptor { TypeIdentifier = typeid, Fields = fields };
                // Values are decoded with the sent columns but stored by name through the local
                // descriptor's columns, which may differ in order or number.
                if (bitmap[3]) rs.Items = reader.ReadList(r => ReadRecord(r, type, rs.Descriptor.Fields, fields));
            }
            else if (bitmap[3])
            {
                // Without columns, each record reads a bitmap and no values, giving an MIRecord
                // with an empty value list.
                rs.Items = reader.ReadList(r => ReadRecord(r, null, null, new List<MIColumn>()));
            }
            return rs;
        }

        private void WriteColumn(BinaryWriter writer, MIColumn column)
        {
            // Accessor is not written. After the five string bits and strings, the data type,
            // flags and Index always follow.
            WriteBitmap(writer, column.Name, column.CellTemplate, column.Width, column.TextAlign, column.LabelRID);
            WriteString(writer, column.Name);
            WriteString(writer, column.CellTemplate);
            WriteString(writer, column.Width);
            WriteString(writer, column.TextAlign);
            WriteString(writer, column.LabelRID);
            writer.Write7BitEncodedInt((int)column.DataType);
            writer.Write7BitEncodedInt((int)column.Flags);
            writer.Write(column.Index);
        }

        private MIColumn ReadColumn(MIReader reader)
        {
            var bitmap = reader.ReadBitmap();
            return new MIColumn
            {
                Name = ReadString(reader, bitmap, 0),
                CellTemplate = ReadString(reader, bitmap, 1),
                Width = ReadString(reader, bitmap, 2),
                TextAlign = ReadString(reader, bitmap, 3),
                LabelRID = ReadString(reader, bitmap, 4),
                DataType = reader.ReadFlags<MIDataType>(),
                Flags = reader.ReadFlags<MIColumnFlags>(),
                Index = reader.ReadInt32(),
            };
        }

        private void WriteRecord(BinaryWriter writer, Type type, List<MIColumn> fields, object record)
        {
            if (type == null && !(record is MIRecord))
            {
                throw new MIContentSerializationException($"E4096-27: MI record [{record}] had no record type.", null);
            }
            // values holds one entry per column. For example, three columns with a null in the
            // middle set bits 0 and 2, and only two encoded values follow.
            var values = fields.Select((f, index) => type != null ? MIRecordReader.ReadFieldValue(type, f, record) : GetUnTypedValue((MIRecord)record, index)).ToList();
            WriteBitmap(writer, values.ToArray());
            for (int index = 0; index < fields.Count; index++)
            {
                if (values[index] != null)
                {
                    try
                    {
                        WriteValue(writer, fields[index].DataType, values[index]);
                    }
                    catch (Exception x) when (!(x is MIContentSerializationException))
                    {
                        throw new MIContentSerializationException($"E4096-28: MI field [{fields[index].Name}] value [{values[index]}] was not written.", x);
                    }
                }
            }
        }

        /// <summary>
        /// Values come in the sender's column order; a typed record takes each one into the local member of the same
        /// name, an untyped record keeps them in order.
        /// </summary>
        private object ReadRecord(MIReader reader, Type type, List<MIColumn> local, List<MIColumn> sent)
        {
            var bitmap = reader.ReadBitmap();
            var values = new List<object>();
            // The bitmap is decoded against the sent column count, so a null value costs no bytes.
            for (int index = 0; index < sent.Count; index++)
            {
                values.Add(bitmap[index] ? ReadValue(reader, sent[index].DataType) : null);
            }
            if (type == null)
            {
                return new MIRecord(values);
            }
            // Passing true also allows a non-public parameterless constructor, although
            // ResolveRecordType only returns value types or types with a public one.
            var record = Activator.CreateInstance(type, true);
            for (int index = 0; index < sent.Count; index++)
            {
                // Sent columns with no local match are skipped, local members that were not sent
                // keep their defaults, and a null value is never assigned.
                var column = local.FirstOrDefault(c => c.Name == sent[index].Name);
                if (column?.Accessor is FieldOrPropertyMember member && values[index] != null)
                {
                    member.SetValue(record, ConvertValue(member.Type, values[index]));
                }
            }
            return record;
        }

        /// <summary>An untyped record holds its values in the order of the descriptor's columns.</summary>
        private static object GetUnTypedValue(MIRecord record, int index)
        {
            // A record with fewer values than columns gives null for the rest. For example, two
            // values under three columns leave the third bit clear.
            return record.Fields != null && index < record.Fields.Count ? record.Fields[index] : null;
        }

        private static Type ResolveRecordType(string typeid)
        {
            if (string.IsNullOrEmpty(typeid))
            {
                return null;
            }
            try
            {
                // With throwOnError false, a type that is not found gives null. Exceptions the
                // lookup can still throw, such as for a malformed name, are caught below and also
                // give null.
                var type = Type.GetType(typeid, false);
                // Abstract types, and reference types without a public parameterless constructor,
                // are refused so that ReadRecord can instantiate whatever is returned.
                return type != null && !type.IsAbstract && (type.IsValueType || type.GetConstructor(Type.EmptyTypes) != null) ? type : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static object ConvertValue(Type target, object value)
        {
            // A string list value held as a List<string> is turned into a string array when the
            // member is an array. Every other value is assigned as read.
            if (value is List<string> list && target.IsArray)
            {
                return list.ToArray();
            }
            return value;
        }

        // Values

        private void WriteValue(BinaryWriter writer, MIDataType type, object value)
        {
            switch (type)
            {
                // Integer and double columns go through Convert, so any convertible value is
                // accepted. One out of range throws OverflowException, which WriteRecord wraps as
                // E4096-28.
                case MIDataType.MI_STRING: writer.Write(value.ToString()); break;
                case MIDataType.MI_INT32: writer.Write(Convert.ToInt32(value)); break;
                case MIDataType.MI_INT64: writer.Write(Convert.ToInt64(value)); break;
                case MIDataType.MI_DATETIME: writer.Write(((DateTime)value).ToBinary()); break;
                // Binary values are an Int32 length followed by the bytes.
                case MIDataType.MI_BINARY: WriteBytes(writer, (byte[])value); break;
                case MIDataType.MI_STRING_LIST: WriteStringList(writer, ((IEnumerable<string>)value).ToList()); break;
                case MIDataType.MI_BOOLEAN: writer.Write((bool)value); break;
                // An MIErrorInfo is written as is. Any other value must be an Exception and is
                // converted by MIErrorConverter first.
                case MIDataType.MI_EXCEPTION: WriteErrorInfo(writer, value as MIErrorInfo ?? MIErrorConverter.GetErrorInfo((Exception)value)); break;
                case MIDataType.MI_DOUBLE: writer.Write(Convert.ToDouble(value)); break;
                case MIDataType.MI_TIMESPAN: writer.Write(((TimeSpan)value).Ticks); break;
                default:
                    throw new MIContentSerializationException($"E4096-29: MI data-type [{type}] was not supported.", null);
            }
        }

        private object ReadValue(MIReader reader, MIDataType type)
        {
            switch (type)
            {
                case MIDataType.MI_STRING: return reader.ReadString();
                case MIDataType.MI_INT32: return reader.ReadInt32();
                case MIDataType.MI_INT64: return reader.ReadInt64();
                case MIDataType.MI_DATETIME: return DateTime.FromBinary(reader.ReadInt64());
                case MIDataType.MI_BINARY: return reader.ReadBytes(reader.ReadInt32());
                case MIDataType.MI_STRING_LIST: return reader.ReadStringList();
                case MIDataType.MI_BOOLEAN: return reader.ReadBoolean();
                // An error value reads back as an MIRemoteException, not as the original exception
                // type or an MIErrorInfo.
                case MIDataType.MI_EXCEPTION: return ToException(ReadErrorInfo(reader));
                case MIDataType.MI_DOUBLE: return reader.ReadDouble();
                case MIDataType.MI_TIMESPAN: return TimeSpan.FromTicks(reader.ReadInt64());
                default:
                    throw new MIContentSerializationException($"E4096-29: MI data-type [{type}] was not supported.", null);
            }
        }

        private void WriteErrorInfo(BinaryWriter writer, MIErrorInfo info)
        {
            // Bits: 0 Message, 1 TypeName, 2 StackTrace, 3 InnerErrors. Inner errors are written
            // recursively in the same layout.
            WriteBitmap(writer, info.Message, info.TypeName, info.StackTrace, info.InnerErrors);
            WriteString(writer, info.Message);
            WriteString(writer, info.TypeName);
            WriteString(writer, info.StackTrace);
            if (info.InnerErrors != null) WriteList(writer, info.InnerErrors, WriteErrorInfo);
        }

        private MIErrorInfo ReadErrorInfo(MIReader reader)
        {
            var bitmap = reader.ReadBitmap();
            var info = new MIErrorInfo
            {
                Message = ReadString(reader, bitmap, 0),
                TypeName = ReadString(reader, bitmap, 1),
                StackTrace = ReadString(reader, bitmap, 2),
            };
            if (bitmap[3]) info.InnerErrors = reader.ReadList(ReadErrorInfo);
            return info;
        }

        /// <summary>A remote error comes back as an <see cref="MIRemoteException"/> naming the remote type.</summary>
        private static Exception ToException(MIErrorInfo info)
        {
            // Inner errors become MIRemoteExceptions the same way. The message carries the remote
            // type name, for example "[System.IO.IOException] disk full", and the stack trace that
            // was read is not carried into the exception.
            var inner = (info.InnerErrors ?? new List<MIErrorInfo>()).Select(ToException);
            return new MIRemoteException("[" + info.TypeName + "] " + info.Message, inner);
        }

        // Primitives

        /// <summary>Writes a bitmap whose bit N tells that the N-th value is not null.</summary>
        private static void WriteBitmap(BinaryWriter writer, params object[] values)
        {
            // Bit N is set when values[N] is not null, so callers must pass members in the order
            // their readers test the bits.
            var bitmap = new MIBitmap();
            for (int index = 0; index < values.Length; index++)
            {
                bitmap[index] = values[index] != null;
            }
            var bytes = bitmap.GetBytes();
            // An empty byte array is replaced by a single zero byte, so every bitmap takes at
            // least one byte on the wire.
            writer.Write(bytes.Length == 0 ? new byte[] { 0 } : bytes);
        }

        private static void WriteString(BinaryWriter writer, string value)
        {
            // A null writes nothing; its absence is recorded only in the bitmap, and ReadString
            // reads a string only when the matching bit is set.
            if (value != null) writer.Write(value);
        }

        private static string ReadString(MIReader reader, MIBitmap bitmap, int index) => bitmap[index] ? reader.ReadString() : null;

        private static void WriteStringList(BinaryWriter writer, ICollection<string> values)
        {
            // The count is a four-byte integer. Null entries are written as empty strings, so they
            // read back as empty rather than null.
            writer.Write(values.Count);
            foreach (var value in values)
            {
                writer.Write(value ?? string.Empty);
            }
        }

        private static void WriteBytes(BinaryWriter writer, byte[] value)
        {
            writer.Write(value.Length);
            writer.Write(value);
        }

        private static void WriteList<T>(BinaryWriter writer, ICollection<T> items, Action<BinaryWriter, T> write)
        {
            // Shared by results, record sets, columns, records and error infos: a four-byte count,
            // then each item in its own layout.
            writer.Write(items.Count);
            foreach (var item in items)
            {
                write(writer, item);
            }
        }
    }
}
