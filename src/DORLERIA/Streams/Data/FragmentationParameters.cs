/*
 * Limits for splitting content, defaulting to a maximum fragment length of 262144 (256 * 1024) and
 * at most 512 segments.
 */
namespace DORLERIA.Streams.Data
{
    public class FragmentationParameters
    {
        public int MaximumFragmentLength;
        public int MaximumNumberOfSegments;
        public FragmentationParameters() {
            MaximumFragmentLength = 256 * 1024;
            MaximumNumberOfSegments = 512;
            return;
        }
    }
}
