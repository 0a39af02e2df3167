/*
 * Indexes content streams from two sources, files found under registered container directories and
 * records reported by a database, so they can be compared. AddContainer stores a container's
 * status and recursively scans its path for .mob files whose names decode to SHA-256-length keys,
 * linking each stream to that container. AddContents marks streams as known to the database. Both
 * paths create entries on demand in one shared stream table, so they may be called in either
 * order.
 */
using DORLERIA.Streams;
using DORLERIA.Streams.Caching;
using Common;

namespace DRATAVEL.Network;

internal class QUAMEZAContentTracker
{
    private readonly Dictionary<StreamKey, StreamEntry> _streamtable;
    private readonly Dictionary<string, ContainerEntry> _ctable;

    public Data.ContentContainerStatus[] Containers => _ctable.Values.Select(e => e.Status).ToArray();
    /// <summary>
    /// Recomputed on every read. A stream counts as missing only when it has no content in the
    /// database and no container file, so a stream found only on disk is not missing.
    /// </summary>
    public Data.ContentTrackerSummary Summary => ValidateSummary();

    public QUAMEZAContentTracker()
    {
        _ctable = new Dictionary<string, ContainerEntry>();
        _streamtable = new Dictionary<StreamKey, StreamEntry>();
    }
    private Data.ContentTrackerSummary ValidateSummary()
    {
        return new Data.ContentTrackerSummary()
        {
            NumberOfContainers = _ctable.Count,
            NumberOfStreams = _streamtable.Count,
            NumberOfMissingStreams = _streamtable.Values.Where(s => !s.IsContentInDatabase && s.Containers.Count == 0).Count()
        };
    }
    /// <summary>
    /// Re-adding the same URI replaces its status and rescans into the same entry, and the
    /// per-stream HashSet keeps links from duplicating.
    /// </summary>
    public void AddContainer(Data.ContentContainerStatus status)
    {
        var uri = status.ContainerURI;
        var centry = GetContainerEntry(uri);
        centry.Status = status;
        EnumerateLocalDirectory(centry, uri);
    }

    public void AddContents(Data.ContentStatusCollection contents)
    {
        foreach (var content in contents.Contents)
        {
            // A later record for the same key overwrites the earlier flags and state.
            GetStreamEntry(content.ContentKey).FoundInDatabase(content.HasContent, content.LocalState);
        }
    }

    private void EnumerateLocalDirectory(ContainerEntry centry, string path)
    {
        foreach (var file in Directory.GetFiles(path, "*.mob"))
        {
            // The exact check drops files such as .mobx that a three-letter search pattern can
            // also match.
            if (Path.GetExtension(file) == ".mob")
            {
                var filename = Path.GetFileNameWithoutExtension(file);
                // Names that fail to decode or give the wrong key length are skipped without
                // error.
                if (Base32Encoding.TryGetBytes(filename, out var contentkey) && contentkey.Length == Data.ByteLength.SHA256Digest)
                {
                    GetStreamEntry(contentkey).FoundInContainer(centry);
                }
            }
        }
        // Files in subdirectories are attributed to the same container.
        foreach (var directory in Directory.GetDirectories(path))
        {
            EnumerateLocalDirectory(centry, directory);
        }
    }


    private StreamEntry GetStreamEntry(byte[] contentkey)
    {
        StreamEntry? sentry;
        var key = StreamKeyManager.LoadKey(contentkey);
        if (!_streamtable.TryGetValue(key, out sentry))
        {
            sentry = new StreamEntry(key);
            _streamtable.Add(key, sentry);
        }
        return sentry;
    }

    private ContainerEntry GetContainerEntry(string uri)
    {
        ContainerEntry? centry;
        if (!_ctable.TryGetValue(uri, out centry))
        {
            centry = new ContainerEntry(uri);
            _ctable.Add(uri, centry);
        }
        return centry;
    }

    private class ContainerEntry
    {
        public string ContainerURI;
        public Data.ContentContainerStatus Status = null!;

        public ContainerEntry(string uri)
        {
            ContainerURI = uri;
        }
    }
    private class StreamEntry
    {
        public StreamKey StreamKey { get; }
        public HashSet<ContainerEntry> Containers { get; }

        public bool IsContentInDatabase { get; private set; }
        public bool IsInDatabase { get; private set; }
        public int LocalState { get; private set; }

        public StreamEntry(StreamKey streamkey)
        {
            StreamKey = streamkey;
            Containers = new HashSet<ContainerEntry>();
        }
        public void FoundInDatabase(bool hascontent, int localstate)
        {
            IsInDatabase = true;
            IsContentInDatabase = hascontent;
            LocalState = localstate;
        }
        public void FoundInContainer(ContainerEntry centry)
        {
            Containers.Add(centry);
        }
    }
}
