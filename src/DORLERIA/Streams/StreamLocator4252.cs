using System;
using System.Collections.Generic;
using System.Linq;
using Common.Segmentation;
using DORLERIA.Streams.Segments;

namespace DORLERIA.Streams
{
    /// <summary>
    /// The locator behind LocatorFactory: a frozen segment map with the content key and length of
    /// the stream it describes, and the repository it is bound to.
    /// </summary>
    public class StreamLocator4252 : IStreamLocator
    {
        private readonly Lazy<byte[]> _encodeddata;

        protected StreamLocator4252(IRepositoryLocator repository, StreamSegmentMap segments, byte[] contentkey, long contentlength)
        {
            Repository = repository;
            Segments = segments;
            ContentKey = contentkey;
            ContentLength = contentlength;
            _encodeddata = new Lazy<byte[]>(() => new LocatorSerializer().SerializeToArray(this));
        }

        /// <summary>
        /// Without a length the locator covers its whole map. The map is frozen.
        /// </summary>
        public static IStreamLocator CreateLocator(IRepositoryLocator repository, StreamSegmentMap segments, byte[] contentkey, long? contentlength)
        {
            segments.Freeze();
            return new StreamLocator4252(repository, segments, contentkey, contentlength ?? segments.Limit);
        }

        public byte[] ContentKey { get; }
        public long ContentLength { get; }
        public IRepositoryLocator Repository { get; }
        public StreamSegmentMap Segments { get; }

        /// <summary>
        /// The serialized form; only a persistent locator has one.
        /// </summary>
        public byte[] EncodedData => _encodeddata.Value;

        /// <summary>
        /// True when every segment lies in a repository, so nothing of the content is held in
        /// this process only; an empty map only once written, when it carries its content key.
        /// </summary>
        public bool IsPersistent => (0 < Segments.SegmentCount || ContentKey != null) && Segments.Segments.All(s => s is RepositorySegment || (s is LocatorSegment l && l.Locator.IsPersistent));

        public IEnumerable<IRepositoryLocator> Repositories
        {
            get
            {
                var result = new List<IRepositoryLocator>();
                if (Repository != null)
                {
                    result.Add(Repository);
                }
                foreach (var segment in Segments.Segments)
                {
                    if (segment is RepositorySegment r)
                    {
                        result.Add(r.Repository);
                    }
                    else if (segment is LocatorSegment l && l.Locator.Repositories != null)
                    {
                        result.AddRange(l.Locator.Repositories);
                    }
                }
                return result.Where(r => r != null).Distinct().ToList();
            }
        }

        public IEnumerable<ReadInstruction<StreamSegment>> Read(long offset, long length) => Segments.Read(offset, length);

        public override string ToString() => GetType().Name + "(" + Common.DigestFormatter.To7String(ContentKey) + ", " + ContentLength + ")";

        public string ToDebugString()
        {
            return ToString() + " @" + (Repository?.Location ?? ".") + "\n" + Segments.ToDebugString();
        }
    }
}
