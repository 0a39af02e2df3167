using System.IO;
using Common;
using Common.Exceptions;
using DORLERIA.Streams.Serialization;
using Serialization.S4450;
using Xunit;

namespace core.tests.Common;

public class NBStreamTests
{
    private static readonly long[] Edges =
    {
        0, 1, -1, 63, -64, 64, -65, 8191, 8192, int.MaxValue, int.MinValue, long.MaxValue, long.MinValue
    };

    [Fact]
    public void StreamNumbersAreReadByTheBinaryReaders()
    {
        var ms = new MemoryStream();
        foreach (long v in Edges)
            ms.WriteVarInteger(v);
        ms.WriteString("grüße");

        ms.Position = 0;
        using (var reader = new BinaryReader(ms, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            foreach (long v in Edges)
                Assert.Equal(v, reader.ReadVarInt64());
            Assert.Equal("grüße", System.Text.Encoding.UTF8.GetString(reader.ReadVarBuffer()));
        }
        Assert.Equal(ms.Length, ms.Position);
    }

    [Fact]
    public void WriterNumbersAreReadFromTheStream()
    {
        var ms = new MemoryStream();
        using (var writer = new SerializationWriter(ms))
            foreach (long v in Edges)
                writer.WriteVarInteger(v);

        ms.Position = 0;
        foreach (long v in Edges)
            Assert.Equal(v, ms.ReadVarInteger());
        Assert.Equal(ms.Length, ms.Position);
        Assert.Equal(new byte[] { 0x46 }, Encode(35));
        Assert.Equal(10, Encode(long.MinValue).Length);
    }

    [Fact]
    public void TruncatedOrOverlongInputIsRejected()
    {
        var ms = new MemoryStream();
        ms.WriteVarBuffer(new byte[] { 1, 2, 3 });
        var truncated = ms.ToArray()[..3];

        Assert.Throws<NBEncodingException>(() => new MemoryStream(new byte[] { 0x80 }).ReadVarInteger());
        Assert.Throws<NBEncodingException>(() => new MemoryStream(truncated).ReadVarBuffer());
        Assert.Throws<NBEncodingException>(() => new MemoryStream(Enumerable.Repeat((byte)0xFF, 11).ToArray()).ReadVarInteger());
    }

    private static byte[] Encode(long v)
    {
        var ms = new MemoryStream();
        ms.WriteVarInteger(v);
        return ms.ToArray();
    }
}
