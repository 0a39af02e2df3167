/*
 * Checks the SHA-256 digest streams against SHA256.HashData over the same bytes. The write stream
 * must forward the bytes and hash them, and it must also work without a destination. The read
 * stream hashes what is read through it.
 */
using System.Security.Cryptography;
using Security.Streams;
using Xunit;

namespace core.tests.Security;

public class DigestStreamTests
{
    private static readonly byte[] Data = System.Text.Encoding.UTF8.GetBytes("digest streams hash what passes through");

    [Fact]
    public void WriteStreamPassesBytesOnAndDigestsThem()
    {
        var destination = new MemoryStream();
        using var digest = new SHA256DigestWriteStream(destination);

        // The data goes in two writes of 10 and 29 bytes; the digest must still equal the hash of
        // the whole buffer, and the computed length must be the total.
        digest.Write(Data, 0, 10);
        digest.Write(Data, 10, Data.Length - 10);

        Assert.Equal(Data, destination.ToArray());
        Assert.Equal(SHA256.HashData(Data), digest.GetDigest());
        Assert.Equal(Data.Length, digest.GetComputedLength());
    }

    [Fact]
    public void WriteStreamWithoutDestinationKeepsDigestAcrossRepeatedDispose()
    {
        var digest = new SHA256DigestWriteStream();
        digest.Write(Data, 0, Data.Length);

        // Disposing twice must neither throw nor lose the digest computed before.
        digest.Dispose();
        digest.Dispose();

        Assert.Equal(SHA256.HashData(Data), digest.GetDigest());
    }

    [Fact]
    public void ReadStreamDigestsTheBytesRead()
    {
        var digest = new SHA256DigestReadStream(new MemoryStream(Data));

        digest.CopyTo(Stream.Null);

        Assert.Equal(SHA256.HashData(Data), digest.DigestCopy);
    }
}
