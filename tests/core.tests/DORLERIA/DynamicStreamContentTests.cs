/*
 * Tests content objects that measure the size and SHA-256 digest of a stream as it is read.
 * AdHocStreamContent wraps a stream the caller owns, and LocalStreamContent wraps a file path. A
 * digest only appears after one uninterrupted front-to-back read, or after CalculateDigest, which
 * does its own full read. LocalStreamContent keeps a file's digest across new instances until the
 * file's size or write time changes.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using DORLERIA.Content;
using DORLERIA.Local;
using Xunit;

namespace core.tests.DORLERIA;

public class DynamicStreamContentTests
{
    /// <summary>
    /// The byte cast wraps around (256 becomes 0), so the 1000 bytes are 0..255 repeated and the
    /// content is longer than any read buffer used here.
    /// </summary>
    private static readonly byte[] Data = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();

    [Fact]
    public void ContentReadInPiecesReportsItsSizeAndDigest()
    {
        using var content = new AdHocStreamContent(new MemoryStream(Data));
        Assert.Null(content.OriginalDigest);

        using (var reader = content.GetContent())
        {
            var buffer = new byte[7];
            // A 7-byte buffer does not divide 1000 (142 full reads, then 6 bytes), so the digest
            // must also take in a short final read.
            while (reader.Read(buffer, 0, buffer.Length) > 0) { }
        }

        Assert.Equal(1000, content.FileSize);
        Assert.Equal(SHA256.HashData(Data), content.OriginalDigest);
    }

    [Fact]
    public void ReaderThatSkipsAheadLeavesTheDigestToCalculateDigest()
    {
        using var content = new AdHocStreamContent(new MemoryStream(Data));
        using (var reader = content.GetContent())
        {
            // Seeking ahead breaks the sequential read, so the content cannot build a digest from
            // the bytes that pass through the reader.
            reader.Position = 500;
            reader.ReadExactly(new byte[100]);
        }

        Assert.Null(content.OriginalDigest);
        // CalculateDigest reads the whole content itself and then also keeps the result as
        // OriginalDigest.
        Assert.Equal(SHA256.HashData(Data), content.CalculateDigest());
        Assert.Equal(SHA256.HashData(Data), content.OriginalDigest);
    }

    [Fact]
    public void ClosingContentLeavesTheStreamOfTheCallerOpen()
    {
        var stream = new MemoryStream(Data);
        using (var content = new AdHocStreamContent(stream))
            Assert.Equal(SHA256.HashData(Data), content.CalculateDigest());

        stream.Position = 0;
        Assert.Equal(Data, stream.ToArray());
        // MemoryStream.ToArray still works after disposal, but ReadByte does not, so this is the
        // line that proves the stream is still open.
        Assert.Equal(Data[0], stream.ReadByte());
    }

    [Fact]
    public void LocalFileDigestIsKeptUntilTheFileChanges()
    {
        var file = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(file, Data);
            using (var content = new LocalStreamContent(file))
                Assert.Equal(SHA256.HashData(Data), content.CalculateDigest());

            // This fresh instance has read nothing, so the digest it reports was kept from the
            // first instance for the same unchanged file.
            using (var content = new LocalStreamContent(file))
                Assert.Equal(SHA256.HashData(Data), content.OriginalDigest);

            File.WriteAllBytes(file, Data.Take(10).ToArray());
            // Moving the write time forward makes the change visible even if the clock has not
            // advanced between the two writes.
            File.SetLastWriteTimeUtc(file, File.GetLastWriteTimeUtc(file).AddSeconds(2));
            using (var content = new LocalStreamContent(file))
            {
                Assert.Null(content.OriginalDigest);
                Assert.Equal(10, content.FileSize);
            }
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void LocalFileChangedWhileItsDigestIsTakenIsHashedAgain()
    {
        var file = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(file, Data);
            var changed = Data.Reverse().ToArray();
            using (var content = new LocalStreamContent(file))
            using (var reader = content.GetContent())
            {
                reader.ReadExactly(new byte[500]);
                // The file changes halfway through the read, so the digest built from the bytes
                // read must not be kept; the new instance below has to hash the changed file
                // again.
                File.WriteAllBytes(file, changed);
                File.SetLastWriteTimeUtc(file, File.GetLastWriteTimeUtc(file).AddSeconds(2));
                reader.ReadExactly(new byte[500]);
            }

            using (var content = new LocalStreamContent(file))
                Assert.Equal(SHA256.HashData(changed), content.CalculateDigest());
        }
        finally
        {
            File.Delete(file);
        }
    }
}
