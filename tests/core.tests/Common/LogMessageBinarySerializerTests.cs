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
        using (new LogContext(true, null) { Application = "core.tests" })
            message = Log.CreateWarning()
                .WithHeader("W0001-01: {0} failed.", "grüße")
                .WithData("detail", new byte[] { 0, 255, 7 })
                .Commit();
        message.Sequence = 300;

        var stream = new MemoryStream();
        new LogMessageBinarySerializer().SerializeToStream(stream, new[] { message, message });
        stream.Position = 0;
        var read = new LogMessageBinarySerializer().DeserializeFromStream(stream).ToList();

        Assert.Equal(2, read.Count);
        var back = read[1];
        Assert.Equal("W0001-01: grüße failed.", back.Header);
        Assert.Equal("core.tests", back.Application);
        Assert.Equal(message.Key, back.Key);
        Assert.Equal(LogSeverity.warning, back.Severity);
        Assert.Equal(300, back.Sequence);
        Assert.Equal(message.EventTime.Ticks, back.EventTime.Ticks);
        Assert.Equal("detail", back.Body[0].Content);
        Assert.Equal(new byte[] { 0, 255, 7 }, back.Body[1].Content);
        Assert.Equal("application/octet-stream", back.Body[1].ContentType);
    }
}
