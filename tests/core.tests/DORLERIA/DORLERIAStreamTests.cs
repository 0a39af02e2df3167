/*
 * Writes content through a stream into a local stream cache under a temporary folder and stores it
 * with the repository writer. It then reads the content back through a locator that was turned
 * into a source string and loaded again. The tests cover storage with and without protection,
 * large content behind a deferred locator segment, small fragment and segment limits, and a read
 * that fails after a content key is replaced. The constructor points the repository manager at the
 * folder and clears it, and Dispose undoes both before deleting the folder, so each test starts
 * with an empty cache.
 */
using System;
using System.IO;
using System.Linq;
using DORLERIA;
using DORLERIA.Repositories;
using DORLERIA.Streams;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.IO.Contexts;
using Xunit;

namespace core.tests.DORLERIA;

/// <summary>
/// Content written through a DORLERIA stream into the local stream cache, under a temporary folder.
/// </summary>
public class DORLERIAStreamTests : IDisposable
{
    private readonly string _cache;

    public DORLERIAStreamTests()
    {
        _cache = Directory.CreateTempSubdirectory("dorleria-cache-").FullName;
        RepositoryManager.DefaultLocalCacheDirectory = _cache;
        RepositoryManager.Instance.Clear();
    }

    public void Dispose()
    {
        RepositoryManager.Instance.Clear();
        RepositoryManager.DefaultLocalCacheDirectory = null;
        Directory.Delete(_cache, true);
    }

    private static byte[] Content()
    {
        var data = new byte[5000];
        // A fixed seed gives the same 5000 bytes on every run.
        new Random(4252).NextBytes(data);
        return data;
    }

    /// <summary>
    /// Writes the content and then overwrites 100 bytes at offset 1000, so the stream holds three
    /// pieces before it is stored.
    /// </summary>
    private static IStreamLocator Store(byte[] data, ProtectionMethod protection)
    {
        using var stream = new DORLERIAStream();
        stream.Write(data, 0, data.Length);
        // Overwrites bytes 1000 to 1099 with the first 100 bytes, so the length stays 5000.
        stream.Position = 1000;
        stream.Write(data, 0, 100);
        return new RepositoryWriter().WithProtection(new ProtectionParameters(protection)).Write(stream.Locator);
    }

    private static byte[] ReadAll(IStreamLocator locator)
    {
        using var stream = new DORLERIAStream(locator, forreadonly: true);
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    [Theory]
    [InlineData(ProtectionMethod.None)]
    [InlineData(ProtectionMethod.SP4253)]
    public void WrittenBytesReadBackThroughTheSerializedLocator(ProtectionMethod protection)
    {
        var data = Content();
        var expected = data.ToArray();
        // Builds the expected content the same way: expected[1000..1099] becomes data[0..99].
        Array.Copy(data, 0, expected, 1000, 100);

        var locator = Store(data, protection);
        Assert.True(locator.IsPersistent);
        // Storing must leave at least one file somewhere in the cache folder.
        Assert.True(Directory.EnumerateFiles(_cache, "*", SearchOption.AllDirectories).Any());

        var source = LocatorFormatter.ToSourceString(locator);
        var loaded = LocatorFormatter.FromSourceString(source);

        Assert.Equal(expected.Length, loaded.ContentLength);
        Assert.Equal(expected, ReadAll(loaded));
    }

    [Fact]
    public void ContentOfSeveralFragmentsIsStoredBehindADeferredLocator()
    {
        // 600 KiB, 614400 bytes, written in a single call.
        var data = new byte[600 * 1024];
        new Random(4253).NextBytes(data);

        IStreamLocator locator;
        using (var stream = new DORLERIAStream())
        {
            stream.Write(data, 0, data.Length);
            // The persisted locator is taken inside the using block, while the stream is still
            // open.
            locator = stream.PersistedLocator;
        }

        // The whole content is reached through a single segment in LocatorData format, the
        // deferred form the test name refers to.
        Assert.Equal(1, locator.Segments.SegmentCount);
        Assert.Equal(SegmentFormat.LocatorData, locator.Segments.Segments.Single().Format);
        Assert.Equal(data, ReadAll(LocatorFormatter.FromSourceString(LocatorFormatter.ToSourceString(locator))));
    }

    /// <summary>
    /// With fragments of 16 bytes and two segments a level, 40 bytes make three fragments, the
    /// last one alone on a fresh level.
    /// </summary>
    [Fact]
    public void ContentOfMoreFragmentsThanALevelHoldsIsStoredWhole()
    {
        var data = new byte[40];
        new Random(4254).NextBytes(data);

        IStreamLocator locator;
        // The context sets 16-byte fragments and two segments a level for the writer used inside
        // it; 40 bytes split into 16 + 16 + 8.
        using (new RepositoryWriteContext { Fragmentation = new FragmentationParameters { MaximumFragmentLength = 16, MaximumNumberOfSegments = 2 } })
        using (var stream = new DORLERIAStream())
        {
            stream.Write(data, 0, data.Length);
            locator = new RepositoryWriter().Write(stream.Locator);
        }

        Assert.Equal(data, ReadAll(LocatorFormatter.FromSourceString(LocatorFormatter.ToSourceString(locator))));
    }

    [Fact]
    public void AWrongProtectionKeyFailsToRead()
    {
        var locator = Store(Content(), ProtectionMethod.SP4253);
        var data = new LocatorSerializer().ConvertToLocatorData(locator);
        // Protection applies to every segment of the serialized locator, not only the first.
        Assert.All(data.Segments, s => Assert.Equal(ProtectionMethod.SP4253, s.Protection));

        // Replaces the first segment's content key with a different 32-byte key before the locator
        // is loaded again.
        data.Segments[0].ContentKey = new byte[32];
        var tampered = new LocatorFactory(null).Load(data);

        // Reading with the wrong key throws CryptographicException rather than returning other
        // bytes.
        Assert.Throws<System.Security.Cryptography.CryptographicException>(() => ReadAll(tampered));
    }
}
