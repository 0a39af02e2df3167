/*
 * Collects the publication records that share one content key, ordered by publication time, and
 * exposes the newest record decoded as a manifest header, along with content built from that
 * header. AddRecord stores a record under each new timestamp and registers the record's
 * repository. Only when the record is newer than every earlier one does it call Invalidate, which
 * swaps in fresh lazy values so the header and content are rebuilt from the newest record on their
 * next read. Reading Content decodes Header first. Other code can reach the same repository list
 * through IRepositoryBindingSource.
 */
using Common;
using DORLERIA;
using DORLERIA.Publications.Data;
using DORLERIA.Repositories;
using DORLERIA.Replication.Converters;
using DORLERIA.Streams;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace DORLERIA.Publications
{
    public class PublicationEntry : IRepositoryBindingSource
    {
        /// <summary>
        /// Sorted by publication time, so the last key and value are always the newest. The
        /// dictionary also serves as the lock object in AddRecord.
        /// </summary>
        private readonly SortedDictionary<DateTime, PublicationRecord> _records;
        /// <summary>
        /// Invalidate replaces this Lazy with a new one rather than resetting it; a header that was
        /// already decoded stays cached until a newer record arrives.
        /// </summary>
        private Lazy<PublicationManifestHeader> _header;
        private Lazy<PublicationContent> _content;

        public PublicationContent Content
        {
            // The first read builds content from Header, so it throws when no record has been
            // added yet.
            get { return _content.Value; }
        }

        public byte[] ContentKey
        {
            get;
        }

        public RepositoryLocatorList ContentRepositories
        {
            get;
        }

        public PublicationManifestHeader Header
        {
            get { return _header.Value; }
        }

        public PublicationEntry(byte[] contentkey)
        {
            ContentKey = contentkey;
            _records = new SortedDictionary<DateTime, PublicationRecord>();
            ContentRepositories = new RepositoryLocatorList(validate: true);
            // Runs in the constructor so the lazy fields are never null; until a record is added,
            // reading Header throws E4382-02.
            Invalidate();
        }

        protected bool Verbose
        {
            get { return ClassTrace.IsTraceEnabled(typeof(PublicationEntry)); }
        }

        public override string ToString()
        {
            return GetType().Name + "(" + DigestFormatter.To7String(ContentKey) + ")";
        }

        protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
        {
            if (condition)
            {
                Log.Create(severity)
                    .WithHeader("[{0,-30}] {1}", this, message)
                    .WithData(data)
                    .Submit();
            }
        }

        /// <summary>
        /// Calls to this overload, including their argument evaluation, are removed from builds
        /// without the DEBUG symbol.
        /// </summary>
        [Conditional("DEBUG")]
        protected void Trace(bool condition, string message, params object[] data)
        {
            Trace(condition, LogSeverity.debug, message, data);
        }

        protected void Warning(string message, params object[] data)
        {
            Trace(true, LogSeverity.warning, message, data);
        }

        public bool AddRecord(PublicationRecord record)
        {
            bool changed = false;

            lock (_records)
            {
                var ts2 = record.PublicationTime;

                // A record whose timestamp is already present is ignored completely: it is not
                // stored, its repository is not added, and the result is false.
                if (!_records.ContainsKey(ts2))
                {
                    // On an empty dictionary this is default(DateTime), DateTime.MinValue, so the
                    // first record counts as a change unless its own time is MinValue.
                    var ts1 = _records.Keys.LastOrDefault();

                    if (record.RepositoryLocation != null)
                    {
                        ContentRepositories.Add(RepositoryManager.Lookup(record.RepositoryLocation));
                    }
                    else
                    {
                        Warning("W4814-12: publication record repository location unavailable.", 
                            ObjectDebugFormatter.ToDebugString(record));
                    }

                    _records.Add(ts2, record);

                    // An older record is still stored and its repository added, but the cached
                    // header is kept. With a record at 10:00, adding 09:00 returns false and
                    // adding 11:00 returns true.
                    changed = ts1 < ts2;

                    if (changed)
                    {
                        Invalidate();
                    }
                }
            }

            return changed;
        }

        private void Invalidate()
        {
            // The lambdas defer all work, so the header is decoded from whichever record is newest
            // at the first read after invalidation.
            _header = new Lazy<PublicationManifestHeader>(() => ValidateHeader());
            _content = new Lazy<PublicationContent>(() => ValidateContent());
        }

        private PublicationManifestHeader ValidateHeader()
        {
            var record = _records.Values.LastOrDefault();

            if (record == null)
            {
                throw new InvalidOperationException("E4382-02: publication record missing.");
            }

            // Any decoded object other than a manifest header makes the read throw E4382-04.
            object o = new PublicationEncoder().Decode(record);

            if (o is PublicationManifestHeader)
            {
                return (PublicationManifestHeader)o;
            }

            throw new ArgumentException("E4382-04: unexpected [" + (o + "]."));
        }

        PublicationContent ValidateContent()
        {
            return new PublicationContent(this, Header);
        }

        // IRepositoryBindingSource

        bool IRepositoryBindingSource.Add(IRepositoryLocator repository)
        {
            // Repositories bound from outside go into the same list that AddRecord fills.
            return ContentRepositories.Add(repository);
        }

        RepositoryLocatorList IRepositoryBindingSource.GetRepositories()
        {
            return ContentRepositories;
        }
    }
}
