using System.IO;
using System.Threading;

namespace Common
{
    /// <summary>
    /// Shares one seekable base stream among several readers: each read seeks and reads under a
    /// lock, so readers at different positions do not disturb each other. The base stream's
    /// position at construction does not matter.
    /// </summary>
    public class MultiplexStreamSource : IMultiplexStreamSource
    {
        protected readonly Stream _base;
        protected readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);
        private readonly bool _closeonlastreader;
        private int _readers;

        /// <summary>
        /// With closeonlastreader the base stream is disposed when its last reader is disposed;
        /// otherwise it stays open.
        /// </summary>
        public MultiplexStreamSource(Stream basestream, bool closeonlastreader)
        {
            _base = basestream;
            _closeonlastreader = closeonlastreader;
        }

        /// <summary>
        /// A new reader of length bytes of the base stream from offset on.
        /// </summary>
        public MultiplexReadStream OpenReader(long offset, long length)
        {
            return new MultiplexReadStream(this, offset, length);
        }

        public long RegisterReader(MultiplexReadStream reader)
        {
            Interlocked.Increment(ref _readers);
            return _base.Length;
        }

        public void UnRegisterReader(MultiplexReadStream reader)
        {
            if (Interlocked.Decrement(ref _readers) == 0 && _closeonlastreader)
                _base.Dispose();
        }

        public int ReadAcquiredStream(long position, byte[] buffer, int offset, int count)
        {
            _lock.Wait();
            try
            {
                _base.Position = position;
                return _base.Read(buffer, offset, count);
            }
            finally
            {
                _lock.Release();
            }
        }
    }
}
