/*
 * Tests that the binary log serializer writes several messages to one stream and reads them back
 * with header, application, key, severity, sequence, time and body parts. It also reads them from
 * a stream that is not seekable and returns at most two bytes per read, which the reader must
 * handle by reading again.
 */
using System.IO;
using Common;
using Common.Logging;
using Xunit;

namespace core.tests.Common;

public class LogMessageBinarySerializerTests
{
    [Fact]
    public void MessagesReadBackWithTheirFieldsAndBody()
    {
        ILogMessage message;
        // The context sets the application name that the committed message carries.
        using (new LogContext(true, null) { Application = "core.tests" })
            message = Log.CreateWarning()
                .WithHeader("W0001-01: {0} failed.", "grüße")
                .WithData("detail", new byte[] { 0, 255, 7 })
                .Commit();
        // Sequence is set after Commit, and its value must survive the round trip.
        message.Sequence = 300;

        var stream = new MemoryStream();
        // The message is written twice, so the second read shows the reader finds where the first
        // ends.
        new LogMessageBinarySerializer().SerializeToStream(stream, new[] { message, message });
        stream.Position = 0;
        var read = new LogMessageBinarySerializer().DeserializeFromStream(stream).ToList();

        Assert.Equal(2, read.Count);
        var back = read[1];
        // The header comes back formatted with its argument, non-ASCII letters included.
        Assert.Equal("W0001-01: grüße failed.", back.Header);
        Assert.Equal("core.tests", back.Application);
        Assert.Equal(message.Key, back.Key);
        Assert.Equal(LogSeverity.warning, back.Severity);
        Assert.Equal(300, back.Sequence);
        // Times are compared by ticks, so any precision lost would fail the test.
        Assert.Equal(message.EventTime.Ticks, back.EventTime.Ticks);
        // WithData with a name and bytes gives two body parts: the text "detail", then the bytes
        // typed application/octet-stream.
        Assert.Equal("detail", back.Body[0].Content);
        Assert.Equal(new byte[] { 0, 255, 7 }, back.Body[1].Content);
        Assert.Equal("application/octet-stream", back.Body[1].ContentType);
    }

    [Fact]
    public void MessagesReadBackFromAStreamThatDeliversTwoBytesPerRead()
    {
        ILogMessage message;
        using (new LogContext(true, null) { Application = "core.tests" })
            message = Log.CreateWarning()
                .WithHeader("W0001-02: chunked.")
                .WithData(new byte[] { 1, 2, 3, 4, 5 })
                .Commit();

        var stream = new MemoryStream();
        new LogMessageBinarySerializer().SerializeToStream(stream, new[] { message, message });
        // The stream is rebuilt from the serialized bytes, since the wrapper reads its own copy
        // from the start.
        var read = new LogMessageBinarySerializer().DeserializeFromStream(new TwoBytesPerReadStream(stream.ToArray())).ToList();

        Assert.Equal(2, read.Count);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, read[1].Body[0].Content);
        Assert.Equal("W0001-02: chunked.", read[1].Header);
    }

    /// <summary>
    /// A non-seekable stream, as a network stream is, that hands out at most two bytes per read.
    /// </summary>
    private class TwoBytesPerReadStream : Stream
    {
        private readonly MemoryStream _data;

        public TwoBytesPerReadStream(byte[] data) => _data = new MemoryStream(data);

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        /// <summary>
        /// Length and Position throw, so the reader cannot use them to find the end of the data.
        /// </summary>
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        /// <summary>
        /// Short reads: a request for any count returns at most two bytes.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => _data.Read(buffer, offset, Math.Min(count, 2));
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
