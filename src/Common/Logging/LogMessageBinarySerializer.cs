/*
 * Writes log messages to a stream in a tagged binary record format and reads them back as
 * ArchivedLogMessage objects. Each message is a MessageContainer tag byte followed by field
 * elements, each a tag byte plus its value, and then an EndOfRecord byte. Each body item is a
 * ContentContainer tag byte followed by its own fields and an EndOfRecord byte. Strings use
 * BinaryWriter's length-prefixed UTF-8 form, integers and binary lengths go through
 * IntegerEncoding, and times are raw tick counts. Empty optional fields are left out, and the
 * reader then leaves those properties as a new ArchivedLogMessage has them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Common.Logging
{
    public class LogMessageBinarySerializer
    {
        /// <summary>
        /// Tag numbers are written into stored data, so they must not be renumbered or reused, and
        /// each must fit in the single byte that WriteTag writes.
        /// </summary>
        [PersistedEnumValues]
        public enum LogElementTag : int
        {
            EndOfRecord = 0,
            MessageContainer = 1,
            MessageHeader = 2,
            MessageID = 3,
            EventCode = 4,
            Source = 5,
            Origin = 6,
            EventTime = 7,
            Severity = 8,
            Application = 9,
            MachineName = 10,
            ProcessIdentifier = 11,
            Sequence = 12,
            ContentHeader = 13,
            ContentContainer = 14,
            ContentType = 15,
            ContentText = 16,
            ContentBinary = 17,
        }

        public LogMessageBinarySerializer()
        {
        }

        /// <summary>
        /// Writes a debug log entry, with the serializer's ToString padded to 30 characters ahead
        /// of the message, only when the condition holds.
        /// </summary>
        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
                Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }

        /// <summary>
        /// Same as Trace, but at warning level.
        /// </summary>
        protected void Warning(bool condition, string message, params object[] data)
        {
            if (condition)
                Log.CreateWarning().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }

        /// <summary>
        /// leaveOpen keeps the caller's stream open; disposing the writer flushes what was written.
        /// </summary>
        public void SerializeToStream(Stream stream, IEnumerable<ILogMessage> messages)
        {
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
            {
                this.SerializeToWriter(writer, messages);
            }
        }

        /// <summary>
        /// Messages are written back to back with no count and no end marker, so the reader stops
        /// at the end of the stream or at a top-level EndOfRecord byte.
        /// </summary>
        public void SerializeToWriter(BinaryWriter writer, IEnumerable<ILogMessage> messages)
        {
            foreach (var message in messages)
                this.SerializeToWriter(writer, message);
        }

        /// <summary>
        /// The list is built inside the using block so that every read completes before the reader
        /// is disposed.
        /// </summary>
        public IEnumerable<ILogMessage> DeserializeFromStream(Stream stream)
        {
            using (var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true))
            {
                return this.DeserializeFromReader(reader).ToList();
            }
        }

        /// <summary>
        /// The sequence is lazy: each message is read only as the caller enumerates. On a seekable
        /// stream the loop ends at the stream's length; on any stream, running out of bytes where a
        /// tag is due ends the sequence instead of throwing.
        /// </summary>
        public IEnumerable<ILogMessage> DeserializeFromReader(BinaryReader reader)
        {
            while (this.IsReadAvailable(reader))
            {
                var tag = this.ReadTag(reader, expecteof: true);

                if (tag is LogElementTag.MessageContainer)
                {
                    yield return this.DeserializeMessageFromReader(reader);
                    continue;
                }
                // A top-level EndOfRecord ends the sequence, and any bytes after it are not read.
                if (tag is LogElementTag.EndOfRecord)
                    yield break;

                // Any other tag at message level is rejected.
                throw new ApplicationException($"E4285-08: tag {tag} was unexpected.");
            }
        }

        private void SerializeToWriter(BinaryWriter writer, ILogMessage message)
        {
            // The reader matches field elements by tag, not by position, so their order here is
            // not fixed by the format.
            WriteTag(writer, LogElementTag.MessageContainer);

            // Header and Application are required: a null or whitespace value throws
            // ApplicationException after earlier bytes of this message are already in the stream.
            this.WriteString(writer, LogElementTag.MessageHeader, message.Header, optional: false);
            this.WriteString(writer, LogElementTag.MessageID, message.Key, optional: true);
            this.WriteString(writer, LogElementTag.EventCode, message.EventCode, optional: true);
            this.WriteString(writer, LogElementTag.Application, message.Application, optional: false);
            this.WriteString(writer, LogElementTag.Source, message.Source, optional: true);
            this.WriteString(writer, LogElementTag.Origin, message.Origin, optional: true);
            this.WriteString(writer, LogElementTag.MachineName, message.MachineName, optional: true);
            this.WriteString(writer, LogElementTag.ProcessIdentifier, message.ProcessIdentifier, optional: true);
            this.WriteDateTime(writer, LogElementTag.EventTime, message.EventTime, optional: true);
            // A severity or sequence of zero counts as empty and is omitted.
            this.WriteInt64(writer, LogElementTag.Severity, (int)message.Severity, optional: true);
            this.WriteInt64(writer, LogElementTag.Sequence, message.Sequence, optional: true);

            var contents = message.Body;
            // A null or empty Body writes no content elements, and both read back as a null Body.
            if (contents is object)
                foreach (var content in contents)
                {
                    WriteTag(writer, LogElementTag.ContentContainer);
                    this.SerializeToWriter(writer, content);
                }

            WriteTag(writer, LogElementTag.EndOfRecord);
        }

        private void SerializeToWriter(BinaryWriter writer, ILogMessageContent content)
        {
            // The content type is optional. The Content value picks the element: a string is
            // written as text and a byte array as binary, while anything else only logs a warning,
            // so that record carries just its type.
            this.WriteString(writer, LogElementTag.ContentType, content.ContentType, optional: true);

            if (content.Content is string text)
                this.WriteString(writer, LogElementTag.ContentText, text, optional: true);
            else
                if (content.Content is byte[] binary)
                this.WriteBinary(writer, LogElementTag.ContentBinary, binary, optional: true);
            else
                if (content.Content is object)
                Log.Warning("W4284-09: content [{0}] was not accepted, ignored.", content.Content.GetType().FullName);

            // Closes this content record; DeserializeContentFromReader stops at this byte.
            WriteTag(writer, LogElementTag.EndOfRecord);
        }

        private ILogMessage DeserializeMessageFromReader(BinaryReader reader)
        {
            var log = new ArchivedLogMessage();
            List<ArchivedLogContent> contents = null;

            // Reads field elements until the record's EndOfRecord. A repeated tag overwrites the
            // earlier value, and an unknown tag throws ArgumentException. Running out of bytes
            // here throws EndOfStreamException, because expecteof is off.
            for (LogElementTag tag; (tag = this.ReadTag(reader)) != LogElementTag.EndOfRecord;)
                switch (tag)
                {
                    case LogElementTag.MessageHeader:
                        log.Header = reader.ReadString();
                        break;
                    case LogElementTag.MessageID:
                        log.Key = reader.ReadString();
                        break;
                    case LogElementTag.EventCode:
                        log.EventCode = reader.ReadString();
                        break;
                    case LogElementTag.Source:
                        log.Source = reader.ReadString();
                        break;
                    case LogElementTag.Origin:
                        log.Origin = reader.ReadString();
                        break;
                    case LogElementTag.EventTime:
                        log.EventTime = ReadDateTime(reader);
                        break;
                    case LogElementTag.Severity:
                        // Read through IntegerEncoding as WriteInt64 wrote it, then narrowed back
                        // to the severity enum.
                        log.Severity = (LogSeverity)(int)this.ReadVarInteger(reader);
                        break;
                    case LogElementTag.Application:
                        log.Application = reader.ReadString();
                        break;
                    case LogElementTag.MachineName:
                        log.MachineName = reader.ReadString();
                        break;
                    case LogElementTag.ProcessIdentifier:
                        log.ProcessIdentifier = reader.ReadString();
                        break;
                    case LogElementTag.Sequence:
                        log.Sequence = this.ReadVarInteger(reader);
                        break;
                    case LogElementTag.ContentContainer:
                        // The list is created at the first content element, so a message without
                        // content keeps a null Body.
                        contents = contents ?? new List<ArchivedLogContent>();
                        contents.Add(this.DeserializeContentFromReader(reader));
                        break;
                    default:
                        throw new ArgumentException($"E4284-10: log message element {tag} was not accepted.");
                }

            log.Body = contents?.ToArray(); ;
            return log;
        }

        private ArchivedLogContent DeserializeContentFromReader(BinaryReader reader)
        {
            var content = new ArchivedLogContent();

            // A later ContentText or ContentBinary element replaces an earlier one in the same
            // record.
            for (LogElementTag tag; (tag = this.ReadTag(reader)) != LogElementTag.EndOfRecord;)
                switch (tag)
                {
                    case LogElementTag.ContentType:
                        content.ContentType = reader.ReadString();
                        break;
                    case LogElementTag.ContentText:
                        content.Content = reader.ReadString();
                        break;
                    case LogElementTag.ContentBinary:
                        content.Content = this.ReadVarBuffer(reader);
                        break;
                }

            return content;
        }

        /// <summary>
        /// Public so that other writers can emit tags; the enum value is truncated to a single
        /// byte.
        /// </summary>
        public static void WriteTag(BinaryWriter writer, LogElementTag tag)
        {
            writer.Write((byte)tag);
        }

        /// <summary>
        /// With expecteof set, the end of the stream reads as EndOfRecord, so a clean end between
        /// messages stops DeserializeFromReader; in any other position the exception is rethrown.
        /// </summary>
        private LogElementTag ReadTag(BinaryReader reader, bool expecteof = false)
        {
            try
            {
                return (LogElementTag)reader.ReadByte();
            }
            catch (EndOfStreamException e)
            {
                if (expecteof)
                    return LogElementTag.EndOfRecord;

                throw e.PreserveStackTrace();
            }
        }

        private void WriteString(BinaryWriter writer, LogElementTag tag, string value, bool optional = false)
        {
            // Strings that are only whitespace count as missing, so they are omitted or, when
            // required, rejected.
            value = string.IsNullOrWhiteSpace(value) ? null : value;

            if (value is null)
            {
                if (optional)
                    return;

                throw new ApplicationException($"E4284-04: log message element {tag} was required.");
            }

            WriteTag(writer, tag);
            // BinaryWriter prefixes the UTF-8 bytes with their length, which reader.ReadString
            // relies on.
            writer.Write(value);
        }

        private void WriteBinary(BinaryWriter writer, LogElementTag tag, byte[] value, bool optional = false)
        {
            if (value is null)
            {
                if (optional)
                    return;

                throw new ApplicationException($"E4284-08: log message element {tag} was required.");
            }

            WriteTag(writer, tag);

            // The length comes first so that ReadVarBuffer knows how many bytes to read; the bytes
            // follow unchanged.
            WriteVarInteger(writer, value.Length);
            writer.Write(value);
        }

        private byte[] ReadVarBuffer(BinaryReader reader)
        {
            // The length prefix was written by WriteBinary; a length of 0 gives an empty array
            // without reading.
            var buffer = new byte[this.ReadVarInteger(reader)];
            // Read may return fewer bytes than asked for, so it is repeated until the buffer is full.
            for (int offset = 0, read; offset < buffer.Length; offset += read)
            {
                read = reader.Read(buffer, offset, buffer.Length - offset);
                if (read == 0)
                    throw new EndOfStreamException();
            }
            return buffer;
        }

        private void WriteVarInteger(BinaryWriter writer, long value)
        {
            // Scratch buffer for the encoded bytes; Encode returns how many of them to write.
            var buffer = new byte[12];
            var length = IntegerEncoding.Encode(value, buffer);

            writer.Write(buffer, 0, length);
        }

        private void WriteInt64(BinaryWriter writer, LogElementTag tag, long value, bool optional = false)
        {
            // Zero is the empty value for optional integers, so it is not written at all.
            if (value == 0 && optional)
                return;

            WriteTag(writer, tag);
            WriteVarInteger(writer, value);
        }

        private long ReadVarInteger(BinaryReader reader)
        {
            // Decode pulls bytes one at a time through the callback. On a seekable stream, running
            // out in the middle of a value throws InvalidOperationException; on other streams
            // ReadByte throws EndOfStreamException.
            return IntegerEncoding.Decode(() =>
            {
                if (!this.IsReadAvailable(reader))
                    throw new InvalidOperationException("E4284-06: reached end of file while reading an integer value from the stream.");

                return reader.ReadByte();
            });
        }

        /// <summary>
        /// Non-seekable streams cannot report their remaining bytes, so they always answer true,
        /// and the end shows up as a failing read.
        /// </summary>
        private bool IsReadAvailable(BinaryReader reader)
        {
            var s = reader.BaseStream;
            return s.CanSeek ? s.Position < s.Length : true;
        }

        private void WriteDateTime(BinaryWriter writer, LogElementTag tag, DateTime value, bool optional = false)
        {
            // default(DateTime) means unset, so an optional time at tick 0 is omitted.
            if (default(DateTime) == value)
            {
                if (optional)
                    return;

                throw new ApplicationException($"E4284-07: log message element {tag} was required.");
            }

            WriteTag(writer, tag);
            // Only Ticks are stored, not Kind, so ReadDateTime returns a time of unspecified kind.
            writer.Write(value.Ticks);
        }

        private DateTime ReadDateTime(BinaryReader reader)
        {
            return new DateTime(reader.ReadInt64());
        }
    }
}
