/*
 * Tests the wire format: var-ints round-trip at their length boundaries, and an authentication
 * frame writes only the fields that are set, each read back unchanged.
 */
using BRIVOTEC.Network.Logical.Serialization;
using BRIVOTEC.Security;
using BRIVOTEC.Security.Data;
using Serialization.S4450;
using Xunit;

namespace core.tests.BRIVOTEC;

public class WireFormatTests
{
    /// <summary>
    /// Var-ints are zig-zag mapped, then seven bits a byte: -64 still fits one byte, the int
    /// extremes take five.
    /// </summary>
    [Theory]
    [InlineData(-64, 1)]
    [InlineData(int.MinValue, 5)]
    public void MessageVarIntRoundTripsAtItsLengthBoundaries(int value, int length)
    {
        var stream = new MemoryStream();
        // leaveOpen keeps the stream usable after the writer is disposed.
        using (var writer = new MessageWriter(stream, leaveOpen: true))
            writer.WriteVarInt32(value);

        // Zig-zag maps -64 to 127, which fits seven bits, so one byte. int.MinValue maps to
        // 0xFFFFFFFF: 32 bits take five groups of seven.
        Assert.Equal(length, stream.Length);

        stream.Position = 0;
        using var reader = new MessageReader(stream);
        Assert.Equal(value, reader.ReadVarInt32());
        // The reader must stop exactly at the end of what was written.
        Assert.Equal(stream.Length, stream.Position);
    }

    [Fact]
    public void AuthenticationFrameRoundTripsVarIntFieldsAndLeavesAbsentOnesOut()
    {
        // 8192 maps under zig-zag to 16384, which needs 15 bits and so three bytes.
        var frame = new AuthenticationFrame
        {
            ProtocolID = 8192,
            ProtocolData = new byte[] { 1, 2, 3 },
            Disposition = int.MinValue,
        };
        var stream = new MemoryStream();
        AuthenticationSerializer.Serialize(frame, stream);
        // version byte, bitmask (1), protocol id (3), data (1 + 3), disposition (5)
        Assert.Equal(1 + 1 + 3 + 4 + 5, stream.Length);

        stream.Position = 0;
        var back = AuthenticationSerializer.Deserialize(stream);
        Assert.Equal(8192, back.ProtocolID);
        Assert.Equal(new byte[] { 1, 2, 3 }, back.ProtocolData);
        Assert.Equal(int.MinValue, back.Disposition);
        // A field left unset comes back null.
        Assert.Null(back.ErrorMessage);

        var empty = new MemoryStream();
        AuthenticationSerializer.Serialize(new AuthenticationFrame(), empty);
        // An empty frame is only the version byte and a zero bitmask.
        Assert.Equal(2, empty.Length);
    }
}
