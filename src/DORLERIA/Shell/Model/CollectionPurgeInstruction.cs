/*
 * Reports and optionally reclaims storage used by one collection's streams. CollectStreamInfos
 * merges stream keys from three sources into one table: the namespace change set, the replication
 * records and the master repository's retention service. Each stream also gets a local-cache flag.
 * ExecuteAsync prints that table grouped by class. It then deletes cached copies, releases
 * repository retention for streams nothing references, or both, and prints a freshly collected
 * table. The reset in ExecuteAsync defaults a missing path to "@".
 */
using DORLERIA.Collections;
using System;
using DORLERIA.Repositories;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using System.Collections.Generic;
using DORLERIA.FileSystems;
using DORLERIA.Streams.Data;
using DORLERIA.Collections.Data;
using DORLERIA.Streams;
using DORLERIA.Streams.IO.Contexts;
using DORLERIA.Repositories.Data;
using DORLERIA.Streams.Abstract;
using DORLERIA.Replication.Data;
using DORLERIA.Replication;
using System.Linq;
using System.Threading.Tasks;
using DORLERIA.Database;
using DORLERIA.Changes;
using Common.Data;
using Common;

namespace DORLERIA.Shell.Model
{
    [CommandName("collection-purge", "purge")]
    public class CollectionPurgeInstruction : InstructionModelAsync
    {
        public PathSpecModel Path { get; set; }
        public bool ShouldPurgeLocalCache { get; set; }
        public bool ShouldUnretain { get; set; }

        /// <summary>
        /// Per-stream record built from several sources. Flag slots are 0 for the repository, 1 for
        /// replication content and 2 for the namespace, as set by the Accumulate calls.
        /// </summary>
        class StreamInfo
        {
            bool[] _flags = new bool[3];

            /// <summary>
            /// Taken from whichever source first reported the key; later sources never overwrite
            /// it.
            /// </summary>
            public long Length;

            public bool InRepository => _flags[0];
            public bool InContent => _flags[1];
            public bool InCache { get; set; }
            public bool InNamespace => _flags[2];
            public bool IsMetadata { get; private set; }

            public StreamClass Class => GetClass();

            public void SetFlag(int index) => _flags[index] = true;
            /// <summary>
            /// ORed so that a stream counts as metadata if any source marks it so.
            /// </summary>
            public void SetMetadata(bool metadata) => IsMetadata |= metadata;

            /// <summary>
            /// The classes overlap, so one stream can count in several printed rows. A stream known
            /// only to the repository and not marked metadata matches Unused, Repository and
            /// Unretainable.
            /// </summary>
            public bool MatchClass(StreamClass sclass) 
            => sclass switch {
                StreamClass.Unused => !InNamespace && !IsMetadata,
                StreamClass.ContentInUse => InNamespace,
                StreamClass.MetadataInUse => IsMetadata,
                StreamClass.CachedLocally => InCache,
                StreamClass.Repository => InRepository,
                StreamClass.Unretainable => InRepository && !InNamespace && !IsMetadata,
                _ => false,
            };

            private StreamClass GetClass() => 
                InNamespace ? StreamClass.ContentInUse :
                IsMetadata ? StreamClass.MetadataInUse :
                StreamClass.Unused;
        }

        enum StreamClass
        {
            Unused,
            ContentInUse,
            MetadataInUse,
            CachedLocally,
            Repository,
            Unretainable,
        }

        /// <summary>
        /// Keyed by stream key. The ByteArrayComparer replaces the reference equality that arrays
        /// use by default, and AccumulateStreamInfo relies on this to merge the same key reported
        /// by different sources.
        /// </summary>
        class StreamInfos : Dictionary<byte[], StreamInfo>
        {
            public ICollectionManagerEntry Entry { get; }
            /// <summary>
            /// Hashes the collection URI with SHA-256 and Base32-encodes it. InquireRepositoryInfos
            /// computes the same value inline, so retention queries and unretain calls address one
            /// group.
            /// </summary>
            public string StorageGroup => Entry.CollectionURI.ToSHA256().ToBase32();

            public StreamInfos(ICollectionManagerEntry entry) 
                : base(new ByteArrayComparer()) => Entry = entry;
        }

        /// <summary>
        /// Options only set flags: "-all" turns on both actions. At most one bare token is accepted
        /// as the collection path, and any other dash token throws.
        /// </summary>
        public static CollectionPurgeInstruction Parse(IEnumerable<string> tokens)
        {
            int state = 1;
            var result = new CollectionPurgeInstruction();

            foreach (var token in tokens)
            {
                if (1 == state)
                {
                    if (token.StartsWith("-"))
                    {
                        switch (token)
                        {
                            case "-all":
                                result.ShouldPurgeLocalCache = true;
                                result.ShouldUnretain = true;
                                break;

                            case "-u":
                            case "--unretain":
                                result.ShouldUnretain = true;
                                break;

                            case "-local":
                            case "--local-cache":
                                result.ShouldPurgeLocalCache = true;
                                break;

                            default:
                                throw new ArgumentException($"E5054-05: option {token.Quote()} unsupported.");
                        }
                    }
                    else if (result.Path == null)
                    {
                        result.Path = new PathSpecModel(token);
                    }
                    else throw new ArgumentException("E4948-05: path was already specified.");
                }
                
            }

            return result;
        }

        public async override Task ExecuteAsync(IInstructionContext ic)
        {
            StreamInfos sinfos;

            bool didChange = false;

            Path ??= new PathSpecModel("@");
            // Throws if the path does not resolve to an open collection.
            var entry = ic.Collections.OpenCollection(Path.Segments, true) ?? throw new ArgumentException("E5055-01: collection not found.");

            sinfos = CollectStreamInfos(entry);
            PrintStreamInfos(ic, sinfos);

            // Both actions work from the table collected before either runs, so unretaining uses
            // the classification seen before the cache purge.
            if (ShouldPurgeLocalCache)
            {
                PurgeLocalCache(ic, sinfos);
                didChange = true;
            }

            if (ShouldUnretain)
            {
                await UnRetain(ic, sinfos);
                didChange = true;
            }

            // Re-collects from scratch rather than adjusting the old table, so the second printout
            // shows what the sources now report.
            if (didChange) PrintStreamInfos(ic, CollectStreamInfos(entry));
        }

        /// <summary>
        /// Prints one row per enum value, with the stream count and total Length. An empty class
        /// prints 0 and 0.
        /// </summary>
        private void PrintStreamInfos(IInstructionContext ic, StreamInfos sinfos)
        {
            foreach (StreamClass sclass in Enum.GetValues(typeof(StreamClass)))
            {
                var classList = sinfos.Values.Where(s => s.MatchClass(sclass));

                ic.Print($"D5054-14: {String.Format("{0,-16} {1,10} {2,10}", sclass, classList.Count(), classList.Sum(e => e.Length))}");
            }
        }

        private StreamInfos CollectStreamInfos(ICollectionManagerEntry entry)
        {
            var sinfos = new StreamInfos(entry);

            // The namespace read and the replication pull run under a read context bound to the
            // master repository.
            using (new RepositoryReadContext().WithRepository(entry.MasterRepository))
            {
                AccumulateNamespaceInfos(sinfos, entry.FS.IO.Read());
                AccumulateReplicationInfos(sinfos, entry);
            }

            // Runs outside that context; with no master repository it adds nothing, so no stream
            // gets the repository flag.
            InquireRepositoryInfos(sinfos);

            // Only keys already found in a source are checked, so streams present only in the
            // local cache never appear.
            foreach(var kvp in sinfos) 
                kvp.Value.InCache = RM.LocalStreamCache.Head(kvp.Key);

            return sinfos;
        }

        private void PurgeLocalCache(IInstructionContext ic, StreamInfos sinfos)
        {
            var local = RM.LocalStreamCache;

            // Every cached stream in the table is deleted, whatever its class.
            var topurge = GetStreamKeySet(sinfos, i => i.InCache);

            foreach (var streamkey in topurge.StreamKeys) 
                local.Delete(streamkey);

            Trace(true, $"M5054-01: deleted {topurge.StreamKeys.Count} stream(s) from LSR.");
        }

        private async Task UnRetain(IInstructionContext ic, StreamInfos sinfos)
        {
            var repository = sinfos.Entry.MasterRepository;
            // Selects repository streams that neither the namespace nor metadata uses. With no
            // master repository this set is empty, so the block below never touches the null
            // repository.
            var topurge = GetStreamKeySet(sinfos, i => i.MatchClass(StreamClass.Unretainable));

            if (topurge.StreamKeys.Any())
            {
                repository.GetRepositoryService(out IRetentionControl ctrl, sinfos.Entry.Security);

                await ctrl.Unretain(sinfos.StorageGroup, topurge.StreamKeys);

                Trace(true, $"M5055-02: unretained {topurge.StreamKeys.Count} stream(s) from {repository.Location.Quote()}.");
            }
        }

        private void InquireRepositoryInfos(StreamInfos sinfos)
        {
            var entry = sinfos.Entry;
            var repository = entry.MasterRepository;

            if (repository != null)
            {
                repository.GetRepositoryService(out IRetentionControl ctrl, entry.Security);

                // Blocks on the asynchronous call through Result.
                var result = ctrl.GetStreamInfos(entry.CollectionURI.ToSHA256().ToBase32()).Result;

                AccumulateStreamInfo(sinfos, 0, result.StreamInfos.Select(s => (s.StreamKey, s.FileSize, s.IsMetadata)));
            }
        }

        private void UnRetainRetentions(IRepositoryLocator repository, ICollectionManagerEntry entry, StreamKeyCollection keyset)
        {
        }

        private List<StreamReplicationStatus> ReadReplicationStreamInfos(ICollectionManagerEntry entry)
        {
            var result = new List<StreamReplicationStatus>();

            if (entry.FS.IO is INamespaceWithDatabase inspace)
            {
                using var ctx = new DbCommandContext(inspace.GetConnection(), true);

                // Paging cursor: each pull asks for up to 20 records after this timestamp.
                var timestamp = DateTime.Parse("2000-01-01");

                while (default(DateTime) != timestamp)
                {
                    var sublist = DORLERIAReplicationDA.Pull(ctx,
                        entry.CollectionURI,
                        null, entry.UseAggregation, 20, timestamp)
                    .ToList();

                    // Advances to the last record's timestamp. An empty page yields
                    // default(DateTime), which ends the loop.
                    timestamp = sublist.Select(r => r.ReplicationTimestamp).LastOrDefault();

                    foreach (var record in sublist) record.Locator = LocatorFormatter.FromSourceString(record.Source);

                    result.AddRange(sublist);
                }
            }

            return result;
        }

        /// <summary>
        /// Adds unseen keys with their length, then sets the flag for the source index and merges
        /// the metadata mark.
        /// </summary>
        private void AccumulateStreamInfo(StreamInfos sinfos, int index, IEnumerable<(byte[], long, bool)> streamkeys)
        {
            foreach(var streaminfo in streamkeys)
            {
                (var streamkey, var length, var metadata) = streaminfo;
                if (!sinfos.TryGetValue(streamkey, out StreamInfo sinfo))
                {
                    sinfo = new StreamInfo();
                    sinfo.Length = length;
                    sinfos.Add(streamkey, sinfo);
                }

                sinfo.SetFlag(index);
                sinfo.SetMetadata(metadata);
            }
        }

        private void AccumulateReplicationInfos(StreamInfos sinfos, ICollectionManagerEntry entry)
        {
            List<RepositoryStreamInfo> il = null;

            foreach(var srs in ReadReplicationStreamInfos(entry))
            {
                try
                {
                    il = srs.Locator.ExpandLocator().ToList();
                    // Replication content class 1 marks the stream as metadata.
                    AccumulateStreamInfo(sinfos, 1, il.Select(s => (s.StreamKey, s.Length, (byte)1 == srs.ContentClass)));
                }
                catch(Exception xe)
                {
                    // A record whose locator cannot be expanded is logged and skipped, so one bad
                    // record does not stop the scan.
                    Trace(true, LogSeverity.warning, $"W5055-07: content {srs.ContentKey.To20String()} locator unavailable:", xe);
                }
            }
        }

        private void AccumulateNamespaceInfos(StreamInfos sinfos, ChangeSet cset)
        {
            List<RepositoryStreamInfo> il = null;

            il = cset.ExpandLocators().ToList();
            // Namespace streams are never marked metadata here.
            AccumulateStreamInfo(sinfos, 2, il.Select(s => (s.StreamKey, s.Length, false)));
        }

        /// <summary>
        /// Materializes the matching keys into a list once, so the count traced afterwards equals
        /// the number processed.
        /// </summary>
        private StreamKeyCollection GetStreamKeySet(StreamInfos sinfos, Func<StreamInfo, bool> condition)
            => new StreamKeyCollection { StreamKeys = sinfos.Where(p => condition(p.Value)).Select(p => p.Key).ToList() };
    }
}
