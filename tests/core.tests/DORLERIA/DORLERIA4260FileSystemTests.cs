using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Common.Data;
using DORLERIA;
using DORLERIA.Changes;
using DORLERIA.Database;
using DORLERIA.Extensions;
using DORLERIA.FileSystems;
using DORLERIA.Interfaces;
using DORLERIA.Namespaces;
using DORLERIA.Replication;
using DORLERIA.Repositories;
using global::SQL2DB.BlockDevices;
using global::SQL2DB.Client;
using Xunit;

namespace core.tests.DORLERIA;

/// <summary>
/// A database-backed collection (DORLERIA4260) in a container file of a temporary folder, on the
/// SQL2DB engine and the libdb stand-in, its schema installed from the embedded scripts; its
/// streams go to a local stream cache in the same folder.
/// </summary>
[Collection("SQL2DB engine")]
public class DORLERIA4260FileSystemTests : IDisposable
{
    private const string CollectionURI = "aon:test/4260";

    private readonly string _folder;
    private readonly string _container;

    public DORLERIA4260FileSystemTests()
    {
        _folder = Directory.CreateTempSubdirectory("dorleria-4260-").FullName;
        _container = Path.Combine(_folder, "collection.vdb");
        RepositoryManager.DefaultLocalCacheDirectory = Directory.CreateDirectory(Path.Combine(_folder, "cache")).FullName;
        RepositoryManager.Instance.Clear();
        DbProviderDetector.DetectDrivers();
    }

    public void Dispose()
    {
        Close();
        RepositoryManager.Instance.Clear();
        RepositoryManager.DefaultLocalCacheDirectory = null;
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Closes the containers, so the next mount reads the files again.
    /// </summary>
    private static void Close()
    {
        ConnectionPool.Instance.Clear();
        BlockDeviceManager.Cleanup();
        DORLERIA4260DatabaseInstaller.Clear();
    }

    private DORLERIA4260FileSystem Mount()
    {
        var fs = new DORLERIA4260FileSystem() { CollectionName = "test" };
        fs.Mount(CollectionURI, null, _container);
        return fs;
    }

    private static void Write(DORLERIA4260FileSystem fs, string path, string text)
    {
        using var stream = fs.OpenFile(path, FileMode.Create);
        var bytes = Encoding.UTF8.GetBytes(text);
        stream.Write(bytes, 0, bytes.Length);
    }

    private static string Read(DORLERIA4260FileSystem fs, string path)
    {
        using var stream = fs.OpenFile(path, FileMode.Open, FileAccess.Read);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// The paths of the whole collection as read, each item below its container.
    /// </summary>
    private static string[] Paths(DORLERIA4260FileSystem fs)
    {
        static IEnumerable<string> Walk(IEnumerable<Change> elements, string container)
            => elements.SelectMany(e => Walk(e.Elements, container + e.Name + "/").Prepend(container + e.Name));
        return Walk(fs.IO.Read(new ReadOptions()).Elements, "").ToArray();
    }

    [Fact]
    public void FileWrittenIsReadBackAfterTheCollectionIsReopened()
    {
        using (var fs = Mount())
        {
            Write(fs, "docs/a.txt", "first text");
            Write(fs, "docs/a.txt", "second text");
            Write(fs, "docs.txt", "beside the folder");
        }
        Close();

        using (var fs = Mount())
        {
            Assert.Equal(new[] { "docs", "docs/a.txt", "docs.txt" }, Paths(fs));
            Assert.Equal("second text", Read(fs, "docs/a.txt"));
            Assert.Equal("beside the folder", Read(fs, "docs.txt"));
        }
    }

    /// <summary>
    /// The items of a folder belong to its incarnation: deleted with it, they do not come back
    /// when a folder of that name is created again.
    /// </summary>
    [Fact]
    public void DeletedItemsStayGoneAndAFolderCreatedAnewHoldsOnlyItsNewItems()
    {
        using var fs = Mount();
        Write(fs, "docs/a.txt", "a");
        Write(fs, "docs/sub/b.txt", "b");
        Write(fs, "docs/c.txt", "c");

        fs.Delete("docs/c.txt");
        Assert.Null(fs.Stats("docs/c.txt"));
        Assert.Equal(new[] { "a.txt", "sub" }, fs.GetFiles("docs").Order().ToArray());

        fs.Delete("docs");
        Assert.Empty(fs.GetFiles(""));
        Write(fs, "docs/d.txt", "d");

        Assert.Equal(new[] { "d.txt" }, fs.GetFiles("docs").ToArray());
        Assert.Empty(fs.GetFiles("docs/sub"));
        Assert.Throws<FileNotFoundException>(() => fs.OpenFile("docs/a.txt", FileMode.Open, FileAccess.Read));
    }

    [Fact]
    public void ChangeSetsAreAggregatedOnceAndOnlyTheAggregateIsPushed()
    {
        using var fs = Mount();
        Write(fs, "a.txt", "one");
        Write(fs, "b.txt", "two");
        var io = (INamespaceWithDatabase)fs.IO;

        var aggregated = new DORLERIA4925ChangeSetAggregator(io, RepositoryManager.Instance.LocalStreamCache).AggregateCollection(CollectionURI).ToList();

        var aggregate = Assert.Single(aggregated);
        Assert.True(aggregate.IsAggregate);
        Assert.Equal(new[] { "a.txt", "b.txt" }, aggregate.Elements.Select(e => e.Name).Order().ToArray());
        Assert.Empty(new DORLERIA4925ChangeSetAggregator(io, RepositoryManager.Instance.LocalStreamCache).AggregateCollection(CollectionURI));
        using (var db = new DbCommandContext(io.GetConnection(), true))
        {
            var pending = DORLERIAReplicationDA.Pull(db, CollectionURI, null, true);
            Assert.All(pending, p => Assert.Equal(aggregate.ID, p.ChangeSetIdentifier));
            Assert.Equal(new[] { 0, 0, 1 }, pending.Select(p => p.ContentClass).Order().ToArray());
        }
        Assert.Equal("two", Read(fs, "b.txt"));
    }

    /// <summary>
    /// The bookkeeping of a replication: a stream is pending until a push reports it, and a change
    /// set pulled from the repository is known by its key and is not sent back to it.
    /// </summary>
    [Fact]
    public void PushedStreamsAreNoLongerPendingAndPulledChangeSetsAreNotSentBack()
    {
        using var fs = Mount();
        var origin = RepositoryManager.Instance.GetRepositoryLocator("https://localhost:4443/");
        var repository = origin.Location;
        Write(fs, "a.txt", "one");
        var io = (INamespaceWithDatabase)fs.IO;
        using var db = new DbCommandContext(io.GetConnection(), true);

        DORLERIAReplicationDA.SetupReplication(db, CollectionURI, repository, new byte[] { 1 });
        var pending = DORLERIAReplicationDA.Pull(db, CollectionURI, repository, false).ToList();
        Assert.Equal(new[] { 0, 1 }, pending.Select(p => p.ContentClass).Order().ToArray());

        DORLERIAReplicationDA.ReportReplicationStatus(db, CollectionURI, repository, rtssubmitted: pending.Max(p => p.ReplicationTimestamp));
        Assert.Empty(DORLERIAReplicationDA.Pull(db, CollectionURI, repository, false));
        Assert.Equal(pending.Max(p => p.ReplicationTimestamp), DORLERIAReplicationDA.QueryReplicationStatus(db, CollectionURI).Single().Publications.Single().LastReplicatedRTS);

        var pulled = ChangeSetFactory.CreateChangeSet().WithAuthor("ann").WithChangeTimeRightNow().WithElement(ChangeSetFactory.Directory("pulled"));
        io.Write(pulled, new WriteOptions { Origin = origin });

        Assert.Contains("pulled", fs.GetFiles(""));
        Assert.Empty(DORLERIAReplicationDA.Pull(db, CollectionURI, repository, false));
        var key = DORLERIADatabaseComputations.ComputeChangeSetKey(CollectionURI, "ann", pulled.ChangeTime.Value, pulled.ID);
        Assert.Equal("ann", DORLERIAReplicationDA.GetChangeSetStatus(db, CollectionURI, key).Author);
    }

    /// <summary>
    /// A stream created and closed with nothing written is a file of no content.
    /// </summary>
    [Fact]
    public void EmptyFileIsWrittenAndReadBack()
    {
        using var fs = Mount();
        Write(fs, "empty.txt", "");

        Assert.Equal("", Read(fs, "empty.txt"));
    }

    [Fact]
    public void ASnapshotOfANodeThatIncludesItselfHoldsTheNode()
    {
        using var fs = Mount();
        Write(fs, "docs/a.txt", "a");
        var root = new NamespaceNode(fs.IO);
        var docs = root.GetChildren().Single();

        Assert.Equal("docs", docs.GetSnapshot(includeself: true).Elements.Single().Name);
    }

    [Fact]
    public async System.Threading.Tasks.Task APushToAllReplicatorsFailsWhenOneOfTheirPushesFails()
    {
        using var fs = Mount();
        var unreachable = RepositoryManager.Instance.GetRepositoryLocator("https://localhost:1/");
        await Assert.ThrowsAnyAsync<Exception>(() => fs.BindToRepositoryAsync(unreachable));

        await Assert.ThrowsAnyAsync<Exception>(() => fs.PushAsync(null));
    }

    /// <summary>
    /// A stream reported once disposal has begun (the flag Dispose sets first) is released when
    /// the file system is disposed, not left waiting.
    /// </summary>
    [Fact]
    public void AReportStillQueuedWhenTheFileSystemIsDisposedIsCompleted()
    {
        var fs = Mount();
        var stream = fs.OpenFile("a.txt", FileMode.Create);
        stream.Write(new byte[] { 1 }, 0, 1);
        typeof(DORLERIA4260FileSystem).GetField("_wasdisposed", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(fs, true);

        var report = stream.FlushAsync();
        fs.Dispose();

        Assert.True(((IAsyncResult)report).AsyncWaitHandle.WaitOne(10000));
        Assert.True(report.IsFaulted);
    }
}
