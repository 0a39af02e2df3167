/*
 * Offset and length pair describing a range within a stream.
 */
using System.Security.Cryptography;


namespace DORLERIA.Streams.Data
{
    public class StreamRange  
    { 
        public long Offset;
        public long Length;
        public StreamRange() { }
    }
}
