/*
 * A MemoryStream that takes an ID from ObjectIDFactory when it is built and shows that ID with its
 * length in ToString, so trace lines can tell instances apart. Its Trace method is dropped at call
 * sites unless the VERBOSE symbol is defined.
 */
using System.IO;

using Common;
using DORLERIA.Streams.Diagnostics;

namespace DORLERIA.Streams.Caching
{
    public class CacheStream : MemoryStream
    {
        protected int ID { get; }
        internal CacheStream() {
            ID = DORLERIA.Diagnostics.ObjectIDFactory.Allocate();
            return; 
        }
        /// <summary>
        /// Offset and length are narrowed to int, and MemoryStream then works over the caller's
        /// array in place with a fixed capacity.
        /// </summary>
        internal CacheStream(byte[] buffer, long offset, long length) : base(buffer, (int)offset, (int)length) {
            ID = DORLERIA.Diagnostics.ObjectIDFactory.Allocate();
            return;
        }
        protected bool Verbose => true; 
        /// <summary>
        /// Length prints as at least five hex digits, so 300 bytes gives 0012C.
        /// </summary>
        public override string ToString() { return GetType().Name + "(" + ID.ToString() + ", " + Length.ToString("X5") + ")"; }
        [System.Diagnostics.Conditional("VERBOSE")] 
        protected void Trace(bool condition, string message)
        {
            if (condition == true)
                Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).Submit();
            return;
        }
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            return;
        }
    }
}
