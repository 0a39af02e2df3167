using System.Linq;
using DORLERIA.Repositories;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.Segments;

namespace DORLERIA.Streams
{
    /// <summary>
    /// Makes locators: from a segment map, from their serializable form, or as a deferred locator
    /// whose content is the serialized form of another one.
    /// </summary>
    public class LocatorFactory
    {
        public LocatorFactory(IRepositoryLocator defaultrepository)
        {
            DefaultRepository = defaultrepository;
        }

        /// <summary>
        /// The repository of locators and segments that name none.
        /// </summary>
        public IRepositoryLocator DefaultRepository { get; }

        /// <summary>
        /// The map is copied, so later writes to it leave the locator as it is.
        /// </summary>
        public IStreamLocator Create(StreamSegmentMap map)
        {
            return Create(map, null, null);
        }

        public IStreamLocator Create(StreamSegmentMap map, byte[] contentkey, long? contentlength)
        {
            StreamSegmentMap copy = new StreamSegmentMap();
            copy.Copy(map);
            return StreamLocator4252.CreateLocator(DefaultRepository, copy, contentkey, contentlength);
        }

        /// <summary>
        /// A locator of the same content whose one segment holds the serialized locator; writing
        /// it stores that serialized form as a locator-data stream.
        /// </summary>
        public IStreamLocator CreateDeferred(IStreamLocator locator, IRepositoryLocator repository)
        {
            StreamSegmentMap map = new StreamSegmentMap();
            map.Write(0, locator.ContentLength, 0, new BufferSegment(locator.EncodedData, SegmentFormat.LocatorData));
            return StreamLocator4252.CreateLocator(repository ?? locator.Repository ?? DefaultRepository, map, locator.ContentKey, locator.ContentLength);
        }

        public IStreamLocator Load(byte[] encoded)
        {
            return new LocatorSerializer().WithDefaultRepository(DefaultRepository).Deserialize(encoded);
        }

        /// <summary>
        /// A segment without a repository address lies in the locator's repository; a locator
        /// without one in the default repository, else in the local one (".").
        /// </summary>
        public IStreamLocator Load(LocatorData data)
        {
            IRepositoryLocator repository = data.RepositoryURI != null ? RepositoryManager.Lookup(data.RepositoryURI) : DefaultRepository;
            IRepositoryLocator segmentdefault = repository ?? RepositoryManager.Lookup(".");
            StreamSegmentMap map = new StreamSegmentMap();
            foreach (SegmentData sdata in data.Segments ?? Enumerable.Empty<SegmentData>())
            {
                if (sdata.Locator != null)
                {
                    map.Write(sdata.FileOffset, sdata.FileLength, sdata.ContentOffset, new LocatorSegment(new LocatorFactory(segmentdefault).Load(sdata.Locator)));
                }
                else
                {
                    IRepositoryLocator segmentrepository = sdata.RepositoryURI != null ? RepositoryManager.Lookup(sdata.RepositoryURI) : segmentdefault;
                    map.Write(sdata.FileOffset, sdata.FileLength, 0, new RepositorySegment(segmentrepository, sdata));
                }
            }
            return StreamLocator4252.CreateLocator(repository, map, data.ContentKey, data.ContentLength);
        }
    }
}
