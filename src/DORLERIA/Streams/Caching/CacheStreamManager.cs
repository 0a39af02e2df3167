/*
 * A lazily created singleton that hands out CacheStream objects. Each one is either empty and
 * growable or wrapped around a slice of a caller's byte array, and a slice's bounds are checked
 * first, with ApplicationException thrown when they fail. Each allocation is traced only when the
 * Verbose field is true.
 */
using System;

using Common;
using DORLERIA.Diagnostics;
using DORLERIA.Streams.Diagnostics;

namespace DORLERIA.Streams.Caching
{
    public class CacheStreamManager
    {
        /// <summary>
        /// Lazy's default mode is thread-safe, so concurrent first uses of Instance still get a
        /// single manager.
        /// </summary>
        static readonly Lazy<CacheStreamManager> _instance = new Lazy<CacheStreamManager>(() => { return new CacheStreamManager(); });
        public static CacheStreamManager Instance => _instance.Value;
        protected bool Verbose;
        private CacheStreamManager() { }
        public override string ToString() { return GetType().Name; }
        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition == true)
                Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            return;
        }
        protected void Check(bool condition, string message = null)
        {
            if (condition == false)
                throw new ApplicationException(message ?? "M4303-02: cache stream manager check error.");
            return;
        }

        public CacheStream Allocate()
        {
            var result = new CacheStream();
            Trace(Verbose, "M4257-03: cache +++ [" + result + "]");
            return result;
        }
        public CacheStream Allocate(byte[] buffer)
        {
            // A null buffer fails here on buffer.Length, before the bounds checks run.
            return Allocate(buffer, 0, buffer.Length);
        }
        public CacheStream Allocate(byte[] buffer, long offset, long length)
        {
            Check(0 <= offset && 0 <= length);
            // For example, a 10-byte buffer with offset 4 and length 6 passes, since 4 + 6 = 10,
            // while length 7 fails.
            Check(offset + length <= buffer.Length);
            var result = new CacheStream(buffer, offset, length);
            Trace(Verbose, "M4263-44: cache +++ [" + result + "] " + length + " bytes");
            return result;
        }
    }
}
