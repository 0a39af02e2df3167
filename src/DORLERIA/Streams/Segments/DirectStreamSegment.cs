/*
 * Base for segments that open their bytes as a stream, whole or sliced.
 */
using System.IO;

namespace DORLERIA.Streams.Segments
{
    public abstract class DirectStreamSegment : StreamSegment
    {
        public abstract Stream GetStream();
        public abstract Stream GetStream(long offset, long length);
    }
}
