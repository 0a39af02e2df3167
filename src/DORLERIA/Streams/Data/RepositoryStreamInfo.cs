using System.Security.Cryptography;


namespace DORLERIA.Streams.Data
{
    /// <summary>
    /// Field container describing a stream in a repository: its key, repository object, segment
    /// format, length, nesting level and occurrence count.
    /// </summary>
    public class RepositoryStreamInfo 
    { 
        public byte[] StreamKey;
        public object Repository;
        public SegmentFormat Format;
        public long Length;
        public int NestingLevel;
        public int OccurenceCount;
        public RepositoryStreamInfo() { }
    }
}
