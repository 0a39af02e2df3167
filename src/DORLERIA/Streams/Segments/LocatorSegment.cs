/*
 * Segment that wraps another locator and takes its content length, fixed at construction, as its
 * stream length.
 */
namespace DORLERIA.Streams.Segments
{
    public class LocatorSegment : StreamSegment
    {
        public LocatorSegment(IStreamLocator locator)
        {
            Locator = locator;
            StreamLength = locator.ContentLength;
        }
        public IStreamLocator Locator { get; }
        public override long StreamLength { get; }
    }
}
