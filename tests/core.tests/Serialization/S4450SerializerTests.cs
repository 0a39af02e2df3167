/*
 * Round-trips an envelope through an S4450 serializer whose tag map comes from a versioned type
 * set, and checks the map's rules. S4450TestTypeSet names the envelope and pulls in
 * S4450TestPartSet; attributes on the set give the tags and the header version.
 * S4450TestSerializer builds its map from whichever set it gets, so the V3 set yields a serializer
 * that rejects major-2 data. A list of keys is written by a custom method that the member's flags
 * attach. A second test checks a missing required member, a version mismatch, an unknown tag and
 * an unmapped type.
 */
using Common;
using Serialization.S4450;
using Serialization.S4450.Exceptions;
using Serialization.S4450.TagMap;
using Xunit;

namespace core.tests.Serialization;

public class S4450TestPart
{
    public long Number;
    public DateTime Stamp;
}

/// <summary>Writes a key list as a count and the keys, as DRATAVEL's StreamKeySetSerializer does.</summary>
public class S4450TestKeysMethod : IBinarySerializerMethod
{
    public void Serialize(SerializationContext context, Element element, object value)
    {
        // A null list is written as a count of zero, so it comes back as an empty list, not null.
        var keys = (List<byte[]>)value ?? new();
        context.Writer.WriteVarInt32(keys.Count);
        // Each key follows the count as its own var-length buffer.
        keys.ForEach(context.Writer.WriteVarBuffer);
    }

    public object Deserialize(SerializationContext context, Element element)
        => Enumerable.Range(0, context.Reader.ReadVarInt32()).Select(_ => context.Reader.ReadVarBuffer()).ToList();
}

public class S4450TestEnvelope
{
    /// <summary>
    /// Serializing an envelope with only Name set succeeds, but one without Name throws
    /// DataElementRequiredException.
    /// </summary>
    [SerializerFlags(false, null)] public string Name;
    public S4450TestPart Main;
    public List<S4450TestPart> Parts;
    public List<string> Labels;
    [SerializerFlags(true, typeof(S4450TestKeysMethod))] public List<byte[]> Keys;
    public string Comment;
    public int Count;
    /// <summary>
    /// It is left out of the output, so the copy's Content is null even though the original had a
    /// stream.
    /// </summary>
    [NonSerialized] public Stream Content;
    public string Summary => Name + Count;
}

public class S4450TestPartSet : ITypeSet
{
    public IEnumerable<Type> GetTypes() => new[] { typeof(S4450TestPart) };
}

/// <summary>
/// The header asserts show the numbers as the envelope tag 5, major version 2 and minor version 1;
/// the second attribute maps the part set at 20.
/// </summary>
[TypeSetSerialization(5, 2, 1)]
[TypeSetSerialization(typeof(S4450TestPartSet), 20)]
public class S4450TestTypeSet : ITypeSet
{
    public IEnumerable<Type> GetTypes() => new[] { typeof(S4450TestEnvelope) };
}

/// <summary>
/// Only the major version differs from the base set, and that alone makes its serializer reject
/// data written with major 2.
/// </summary>
[TypeSetSerialization(5, 3, 1)]
[TypeSetSerialization(typeof(S4450TestPartSet), 20)]
public class S4450TestTypeSetV3 : S4450TestTypeSet { }

public class S4450TestSerializer(ITypeSet set) : S4450SerializerBase
{
    /// <summary>
    /// Each instance builds its own map from the set passed to the constructor.
    /// </summary>
    public override SerializationTagMap Map { get; } = new SerializationTagMap(set);
}

public class S4450SerializerTests
{
    private static readonly IS4450Serializer Serializer = new S4450TestSerializer(new S4450TestTypeSet());

    [Fact]
    public void VersionedTypeSetRoundTrips()
    {
        var stamp = new DateTime(2024, 2, 29, 13, 14, 15, DateTimeKind.Utc);
        var envelope = new S4450TestEnvelope
        {
            Name = "envelope",
            Main = new S4450TestPart { Number = 1L << 40 },
            Parts = new() { new S4450TestPart { Number = -3, Stamp = stamp }, new S4450TestPart() },
            Labels = new() { "a", "b" },
            Keys = new() { new byte[] { 1, 2 }, new byte[] { 3 } },
            Count = 7,
            Content = new MemoryStream(),
        };

        var bytes = Serializer.SerializeToArray(envelope);
        var copy = Serializer.DeserializeFromBuffer<S4450TestEnvelope>(bytes);

        // header: magic, major 2, minor 1, spare; then the envelope's tag 5 (a zigzag varint)
        Assert.Equal((1346682560u, (ushort)2, (ushort)1, (byte)10), (BitConverter.ToUInt32(bytes, 0), BitConverter.ToUInt16(bytes, 4), BitConverter.ToUInt16(bytes, 6), bytes[10]));
        Assert.Equal(("envelope", 1L << 40, 7, null, null), (copy.Name, copy.Main.Number, copy.Count, copy.Comment, copy.Content));
        // The empty part comes back with a zero Number and a default Stamp, while the other part's
        // UTC stamp survives intact.
        Assert.Equal(new[] { (-3L, stamp), (0L, default(DateTime)) }, copy.Parts.Select(p => (p.Number, p.Stamp)));
        Assert.Equal(new[] { "a", "b" }, copy.Labels);
        Assert.Equal(envelope.Keys, copy.Keys);
    }

    [Fact]
    public void MapRulesAreEnforced()
    {
        var envelope = new S4450TestEnvelope { Name = "e" };
        var bytes = Serializer.SerializeToArray(envelope);

        // a required element left empty, another major version, a tag outside the set
        Assert.Throws<DataElementRequiredException>(() => Serializer.SerializeToArray(new S4450TestEnvelope()));
        // The V3 serializer reads a header whose major version is 2 and refuses it before decoding
        // any tag.
        Assert.Throws<SerializerVersionException>(() => new S4450TestSerializer(new S4450TestTypeSetV3()).DeserializeFromBuffer<object>(bytes));
        // 12 is zigzag 6, a tag that no type in the set uses.
        bytes[10] = 12; // tag 6
        Assert.Throws<InvalidTagException>(() => Serializer.DeserializeFromBuffer<object>(bytes));
        // S4450TestPartSet is a type set, not a type listed in any set, so the serializer rejects
        // it as an argument.
        Assert.Throws<ArgumentException>(() => Serializer.SerializeToArray(new S4450TestPartSet()));
    }
}
