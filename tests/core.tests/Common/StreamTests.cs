using System.IO;
using System.Text;
using System.Threading.Tasks;
using Common;
using Xunit;

namespace core.tests.Common;

public class StreamTests
{
    [Fact]
    public void PartialReadStreamStopsAtItsLength()
    {
        var source = new MemoryStream(Encoding.ASCII.GetBytes("headBODYtail"));
        source.Position = 4;

        using var partial = new PartialReadStream(source, 4);
        var buffer = new byte[16];
        int n = partial.Read(buffer, 0, buffer.Length);

        Assert.Equal("BODY", Encoding.ASCII.GetString(buffer, 0, n));
        Assert.Equal(0, partial.Read(buffer, 0, buffer.Length));
        Assert.Equal(4, partial.BasePosition);
        Assert.Equal(8, source.Position);
    }

    [Fact]
    public async Task MultiplexReadersKeepTheirOwnPositions()
    {
        var source = new MultiplexStreamSourceAsync(new MemoryStream(Encoding.ASCII.GetBytes("0123456789")), false);
        using var a = source.OpenReader(2, 5);
        using var b = source.OpenReader(0, 10);
        var buffer = new byte[10];

        a.Position = 1;
        Assert.Equal(4, a.Read(buffer, 0, 10));
        Assert.Equal("3456", Encoding.ASCII.GetString(buffer, 0, 4));
        Assert.Equal(3, await b.ReadAsync(buffer, 0, 3));
        Assert.Equal("012", Encoding.ASCII.GetString(buffer, 0, 3));
        Assert.Equal(0, a.Read(buffer, 0, 10));
    }

    [Fact]
    public void CommandBufferJoinsLinesAcrossReadsAndUnstuffsContent()
    {
        var cb = new CommandBuffer();
        Receive(cb, "+OK 2 msgs\r\n+OK mess");
        Assert.Equal("+OK 2 msgs", cb.ReadLine());
        Assert.Null(cb.ReadLine());
        Receive(cb, "age follows\r\nline 1\r\n..dot\r\n.\r\n");
        Assert.Equal("+OK message follows", cb.ReadLine());

        var content = new byte[64];
        int count = content.Length;
        Assert.True(cb.ReadContent(content, 0, ref count, false));
        Assert.Equal("line 1\r\n.dot\r\n", Encoding.ASCII.GetString(content, 0, count));
        Assert.False(cb.DataAvailable);
    }

    private static void Receive(CommandBuffer cb, string text)
    {
        Assert.True(cb.GetBuffer(out int offset, out int count));
        int n = Encoding.ASCII.GetBytes(text, 0, text.Length, cb.Buffer, offset);
        cb.CommitBytes(n);
    }
}
