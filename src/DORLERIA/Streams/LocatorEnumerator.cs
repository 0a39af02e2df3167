/*
 * For a set of stream locators, records one RepositoryStreamInfo per distinct repository stream
 * key they reference, including keys inside nested locators stored as locator data. The With
 * methods only queue locators; GetRepositoryStreams expands them by running Populate under a lock
 * on the info dictionary. A LocatorData segment is read through a DORLERIAStream, deserialized
 * into a nested locator and walked one nesting level deeper. A key seen again only raises its
 * occurrence count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DORLERIA.Repositories;
using DORLERIA.Streams.Caching;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.Segments;

namespace DORLERIA.Streams
{
    public class LocatorEnumerator
    {
        /// <summary>
        /// Locators waiting to be expanded. Populate drains the queue, and the lock on _infos
        /// guards it as well.
        /// </summary>
        readonly Queue<IStreamLocator> _locators;
        /// <summary>
        /// Keyed by the loaded StreamKey. Results build up across calls and are never cleared.
        /// </summary>
        readonly Dictionary<StreamKey, RepositoryStreamInfo> _infos;

        protected IRepositoryLocator Repository { get; }
        protected List<IStreamLocator> Locators { get; }

        public LocatorEnumerator()
        {
            this._locators = new Queue<IStreamLocator>();
            this._infos = new Dictionary<StreamKey, RepositoryStreamInfo>();
        }

        public LocatorEnumerator WithLocator(IStreamLocator locator)
        {
            lock (this._infos)
            {
                this._locators.Enqueue(locator);
            }
            return this;
        }

        public LocatorEnumerator WithLocators(IEnumerable<IStreamLocator> locators)
        {
            lock (this._infos)
            {
                foreach (IStreamLocator locator in locators)
                {
                    this._locators.Enqueue(locator);
                }
            }
            return this;
        }

        /// <summary>
        /// A later call returns the earlier results together with those from any newly queued
        /// locators.
        /// </summary>
        public IEnumerable<RepositoryStreamInfo> GetRepositoryStreams()
        {
            List<RepositoryStreamInfo> result;
            lock (this._infos)
            {
                this.Populate();
                result = this._infos.Values.ToList();
            }
            return result;
        }

        /// <summary>
        /// Flattens the repository streams of every status entry's locator and keeps each key once,
        /// comparing keys by their bytes.
        /// </summary>
        public static StreamKeyCollection ExpandLocators(StreamReplicationStatus[] streams)
        {
            return new StreamKeyCollection
            {
                StreamKeys = (
                    from s
                    in streams
                    from e in ExpandLocator(s.Locator)
                    select e.StreamKey
                    ).Distinct(new Common.ByteArrayComparer())
                    .ToList()
            };
        }

        /// <summary>
        /// Uses a fresh enumerator for each locator, so counts are not shared between calls.
        /// </summary>
        public static IEnumerable<RepositoryStreamInfo> ExpandLocator(IStreamLocator locator)
        {
            foreach (RepositoryStreamInfo info in new LocatorEnumerator().WithLocator(locator).GetRepositoryStreams())
            {
                yield return info;
            }
        }

        private void Populate()
        {
            while (0 < this._locators.Count)
            {
                IStreamLocator locator = this._locators.Dequeue();
                this.PopulateLocator(locator, 0);
            }
        }

        /// <summary>
        /// NestingLevel records the level at which a key was first met. OccurenceCount counts every
        /// segment carrying that key; for example, a key used by two segments of one top-level
        /// locator ends up with level 0 and count 2.
        /// </summary>
        private void PopulateLocator(IStreamLocator locator, int nestinglevel)
        {
            foreach (RepositorySegment segment in locator.Segments.Segments.OfType<RepositorySegment>())
            {
                StreamKey key = StreamKeyManager.LoadKey(segment.StreamKey);
                if (!this._infos.TryGetValue(key, out RepositoryStreamInfo info))
                {
                    info = new RepositoryStreamInfo
                    {
                        StreamKey = segment.StreamKey,
                        Length = segment.StreamLength,
                        NestingLevel = nestinglevel,
                        OccurenceCount = 1,
                        Format = segment.Format,
                    };
                    this._infos.Add(key, info);

                    // A locator-data key is expanded only the first time it appears. Repeats are
                    // not parsed again, and a nested locator that refers back to an already seen
                    // key does not recurse.
                    if (segment.Format == Data.SegmentFormat.LocatorData)
                    {
                        this.PopulateLocatorData(segment, nestinglevel);
                    }
                }
                else
                {
                    info.OccurenceCount++;
                }
            }
        }

        /// <summary>
        /// Wraps the segment as plain content spanning its ContentLength, so the stream returns the
        /// stored locator bytes for LocatorSerializer to deserialize.
        /// </summary>
        private void PopulateLocatorData(RepositorySegment segment, int nestinglevel)
        {
            StreamSegmentMap segments = new();
            segments.Write(0, segment.ContentLength, 0, new ReformatSegment(segment, Data.SegmentFormat.Content));

            IStreamLocator nested;
            using (DORLERIAStream stream = new(map: segments))
            {
                nested = new LocatorSerializer().Deserialize(source: stream);
            }
            this.PopulateLocator(nested, nestinglevel + 1);
        }

        #region Enumerate

        /// <summary>
        /// Gives one entry per repository segment with no deduplication or occurrence counts,
        /// adding the entries of nested locator data after each such segment.
        /// </summary>
        private IEnumerable<RepositoryStreamInfo> EnumeratorRepositoryStreams(StreamSegmentMap segments, int nestinglevel = 0)
        {
            List<RepositoryStreamInfo> result = new();
            foreach (RepositorySegment each in segments.Segments.OfType<RepositorySegment>())
            {
                result.Add(new RepositoryStreamInfo
                {
                    StreamKey = each.StreamKey,
                    Length = each.StreamLength,
                    NestingLevel = nestinglevel,
                    Format = each.Format,
                });

                if (each.Format == Data.SegmentFormat.LocatorData)
                {
                    result.AddRange(this.EnumerateLocatorData(segment: each, nestinglevel));
                }
            }
            return result;
        }

        /// <summary>
        /// Reads the nested locator the same way as PopulateLocatorData and lists its streams one
        /// level deeper.
        /// </summary>
        private IEnumerable<RepositoryStreamInfo> EnumerateLocatorData(RepositorySegment segment, int nestinglevel = 0)
        {
            StreamSegmentMap segments = new();
            segments.Write(0, segment.ContentLength, 0, new ReformatSegment(segment, Data.SegmentFormat.Content));

            IStreamLocator nested;
            using (DORLERIAStream stream = new(map: segments))
            {
                nested = new LocatorSerializer().Deserialize(source: stream);
            }
            return this.EnumeratorRepositoryStreams(segments: nested.Segments, nestinglevel + 1);
        }
        #endregion
    }
}
