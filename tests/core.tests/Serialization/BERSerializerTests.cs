/*
 * Round-trips an envelope holding nested parts through a BER serializer, then checks the first
 * bytes on the wire and every restored value. BERTestTypeSet lists the two classes, and
 * BERTestSerializer builds one static type collection from that set that all its instances share.
 * This lets a second, fresh instance decode what the first one wrote. The class-level number
 * becomes the application tag, and the member numbers set the order on the wire, which differs
 * from declaration order.
 */
using Common;
using Serialization;
using Serialization.BER;
using Xunit;

namespace core.tests.Serialization;

public enum BERTestKind { None = 0, Leaf = 3 }

[BERSerialization(7)]
public class BERTestEnvelope
{
    [BERSerialization(2)] public List<object> Parts = new List<object>();
    [BERSerialization(1)] public string Name;
    [BERSerialization(3)] public BERTestPart Main;
    [BERSerialization(4)] public BERTestPart[] More;
    [BERSerialization(5)] public DateTime Created { get; set; }
}

[BERSerialization(8)]
public class BERTestPart
{
    [BERSerialization(1)] public long Number;
    [BERSerialization(2)] public byte[] Data;
    [BERSerialization(3)] public BERTestKind Kind;
}

public class BERTestTypeSet : ITypeSet
{
    public IEnumerable<Type> GetTypes() => new[] { typeof(BERTestEnvelope), typeof(BERTestPart) };
}

/// <summary>Built as the protocol serializers build theirs: a subclass over one shared type collection.</summary>
public class BERTestSerializer : BERSerializer
{
    /// <summary>
    /// The collection is built once, when the type is first used, so each serializer instance
    /// reuses the same registered types.
    /// </summary>
    private static readonly BERSerializationTypeCollection _types = new BERSerializationTypeCollection(new BERTestTypeSet());

    public BERTestSerializer() : base(_types) { }
}

public class BERSerializerTests
{
    [Fact]
    public void TwoClassSetRoundTrips()
    {
        var envelope = new BERTestEnvelope
        {
            Name = "envelope",
            Parts = { new BERTestPart { Number = -129, Data = new byte[] { 1, 2 }, Kind = BERTestKind.Leaf }, new BERTestPart { Number = 1L << 40 } },
            Main = new BERTestPart { Number = 0 },
            More = new[] { new BERTestPart { Kind = BERTestKind.Leaf } },
            Created = new DateTime(2024, 2, 29, 13, 14, 15),
        };

        byte[] bytes = new BERTestSerializer().Serialize(envelope);
        var copy = (BERTestEnvelope)new BERTestSerializer().Deserialize(bytes);

        // 0x67 is 0x40 (application class) plus 0x20 (constructed) plus 7, the number on
        // BERTestEnvelope.
        Assert.Equal(0x67, bytes[0]); // [APPLICATION 7], constructed
        // bytes[1] holds a one-byte length, so bytes[2] is the first member; 0xA1 is 0x80 (context
        // class), 0x20 (constructed) and 1.
        Assert.Equal(0xA1, bytes[2]); // members in context-number order: [1] Name first
        // Main was set with only Number = 0, and it still comes back as an object whose Kind is
        // None.
        Assert.Equal(("envelope", envelope.Created, 0L, BERTestKind.None), (copy.Name, copy.Created, copy.Main.Number, copy.Main.Kind));
        var parts = copy.Parts.Cast<BERTestPart>().ToArray();
        // -129 needs two bytes in two's complement (0xFF7F) and 1 << 40 needs six, so both
        // multi-byte paths are exercised.
        Assert.Equal((-129L, BERTestKind.Leaf, 1L << 40), (parts[0].Number, parts[0].Kind, parts[1].Number));
        Assert.Equal(new byte[] { 1, 2 }, parts[0].Data);
        Assert.Null(parts[1].Data); // a null member is left out and keeps its default
        Assert.Equal(BERTestKind.Leaf, Assert.Single(copy.More).Kind);
    }
}
