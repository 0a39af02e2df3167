/*
 * Plain field container pairing a content length and key, a repository URI, a SegmentData array
 * and an indirection level.
 */
namespace DORLERIA.Streams.Data
{
    public class LocatorData
    {
        public long ContentLength;
        public byte[] ContentKey;
        public string RepositoryURI;
        public SegmentData[] Segments;
        public int IndirectionLevel;
        public LocatorData() { }
    }
}
