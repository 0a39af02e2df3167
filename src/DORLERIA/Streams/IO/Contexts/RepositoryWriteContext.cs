/*
 * An I/O context carrying write options: whether to use a segment map, which is off by default,
 * and fragmentation limits, which stay null until set.
 */
using DORLERIA.Streams.Segments;
using DORLERIA.Streams.Data;

using DORLERIA.Streams.IO;

namespace DORLERIA.Streams.IO.Contexts
{
    public class RepositoryWriteContext : IoContext
    {
        public bool UseSegmentMap { get; set; }
        public FragmentationParameters Fragmentation { get; set; }
        public RepositoryWriteContext(string label = null, bool usesegmentmap = false) : base(label)
        {
            UseSegmentMap = usesegmentmap;
        }
    }
}
