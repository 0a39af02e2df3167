/*
 * Pools byte arrays in power-of-two size classes from 512 bytes to 2 MiB, all behind the shared
 * Instance. Allocate rounds a request up to a class, takes a free array from that class's
 * BufferEntry or makes a new one, and records the array as borrowed with a tag. Release checks
 * that the array is borrowed and puts it back in its class's free set. The borrowed set, the tag
 * map, the entry dictionary and each free set each use their own lock, while the in-use byte count
 * is updated with Interlocked.
 */
namespace Common.Buffering
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Common;
    using Common.Logging;

    /// <summary>
    /// A buffer pool to assist T4187.
    /// </summary>
    public sealed class BufferPool
    {
        /// <summary>
        /// The instance of the <see cref="BufferPool"/>.
        /// </summary>
        public static readonly BufferPool Instance = new BufferPool();

        #region Implementation
        /// <summary>
        /// Captured the 'objects borrowed' so they can be applied as a sanity check later.
        /// </summary>
        private readonly HashSet<byte[]> _borrowed = new HashSet<byte[]>();

        /// <summary>
        /// The constructor is private, so Instance is the only pool and every caller shares its
        /// free arrays and counters.
        /// </summary>
        private BufferPool()
        {
            Lock = new object();
            _entries = new Dictionary<int, BufferEntry>();
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            return GetType().Name;
        }

        /// <summary>
        /// Calls to Trace are compiled away unless the VERBOSE symbol is defined where they are
        /// made.
        /// </summary>
        [Conditional("VERBOSE")]
        private void Trace(string message)
        {
            Log.Create(LogSeverity.network).WithHeader(
                "[{0,-30}] {1}", this, message).Submit();
        }


        private static void Check(bool condition, string message = null)
        {
            if (!condition)
                throw new ApplicationException(message ?? "E4227-02: buffer-pool check error.");
        }

        private object Lock { get; }

        /// <summary>
        /// BytesUsed counts free pooled arrays plus borrowed ones; BytesActive counts only the
        /// borrowed ones.
        /// </summary>
        public int BytesUsed
        {
            get
            {
                return GetBytesUsed();
            }
        }

        public int BytesActive
        {
            get
            {
                return _bytesinuse;
            }
        }

        public IEnumerable<string> Tags
        {
            get
            {
                // Returns a copied list, so callers can enumerate it while other threads change
                // the map.
                lock (_tags)
                    return _tags.Values.ToList();
            }
        }

        private Dictionary<byte[], string> _tags = new Dictionary<byte[], string>();

        public byte[] Allocate(long bytesrequired, string tag = null)
        {
            // Example: a request for 1000 bytes maps to the 1024-byte class, so the caller gets an
            // array longer than it asked for, and the rounded length is what gets counted.
            byte[] result = GetEntry(ComputeBufferSize(bytesrequired)).Allocate();
            Interlocked.Add(ref _bytesinuse, result.Length);
            lock (_tags)
                _tags[result] = tag ?? "#" + result.GetHashCode().ToString("X8");
            // A duplicate here means the same array was handed out while it was still borrowed;
            // the count and the tag have already been updated when this throws.
            lock (_borrowed)
                Check(_borrowed.Add(result), "R4054-06: attempt to reuse a borrowed block.");

            return result;
        }

        public void Release(byte[] buffer)
        {
            if (buffer != null)
            {
                bool borrowed;
                // Removing the array first makes a second Release of the same array fail the check
                // below instead of pooling the array twice.
                lock (_borrowed)
                    borrowed = _borrowed.Remove(buffer);
                if (borrowed)
                {
                    // The count and the tag change only when the array is newly added to the free
                    // set, that is, when BufferEntry.Release returns true.
                    if (GetEntry(buffer.Length).Release(buffer))
                    {
                        Interlocked.Add(ref _bytesinuse, -buffer.Length);
                        lock (_tags)
                            _tags.Remove(buffer);
                    }
                }
                else
                    Check(false, "R4052-21: attempt to release an unborrowed block (" + buffer.GetHashCode().ToString("X") + ").");
            }
        }

        public bool IsBorrowed(byte[] buffer)
        {
            lock (_borrowed)
                return _borrowed.Contains(buffer);
        }

        private int _bytesinuse;


        #region Restrictions

        private int ComputeBufferSize(long bytesrequired)
        {
            int result = 0;
            for (int index = MinimumExponent; index <= MaximumExponent; index++)
            {
                // 2 << index gives 512 at index 8 and 2,097,152 at index 20, doubling at each
                // step; a request of zero or less takes the 512 class.
                result = 2 << index;
                if (bytesrequired <= result)
                    break;
                result = 0;
            }

            if (result == 0)
                throw new NotSupportedException("E3977-01: buffer pool request for " + bytesrequired +
                    " exceeded the maximum allowable buffer size.");
            return result;
        }

        public const int MinimumExponent = 8;
        public const int MaximumExponent = 20;
        #endregion

        #region Buffer Entry

        private class BufferEntry
        {
            public int Size { get; }
            public HashSet<byte[]> Buffers { get; }

            public BufferEntry(int size)
            {
                this.Size = size;
                Buffers = new HashSet<byte[]>();
            }

            /// <summary>
            /// Takes any free array of this size, or creates a new zeroed one when none is free; a
            /// reused array keeps the contents it had when it was released.
            /// </summary>
            public byte[] Allocate()
            {
                lock (Buffers)
                {
                    byte[] result = Buffers.FirstOrDefault();
                    if (result != null)
                    {
                        Buffers.Remove(result);
                        return result;
                    }
                }
                return new byte[this.Size];
            }

            public bool Release(byte[] buffer)
            {
                // Always holds when called from BufferPool.Release, which picks the entry by the
                // array's own length.
                BufferPool.Check(buffer.Length == this.Size);
                lock (Buffers)
                    return Buffers.Add(buffer);
            }
        }

        private BufferEntry GetEntry(int buffersize)
        {
            BufferEntry entry;
            lock (_entries)
            {
                // Entries are created on first use, one per size class, and are never removed.
                if (!_entries.TryGetValue(buffersize, out entry))
                {
                    entry = new BufferEntry(buffersize);
                    _entries.Add(buffersize, entry);
                }
            }
            return entry;
        }

        /// <summary>
        /// pool of buffers
        /// </summary>
        private Dictionary<int, BufferEntry> _entries;

        /// <summary> Gets the number of bytes currently in use.
        /// </summary>
        /// <returns>
        /// The number of bytes in use.
        /// </returns>
        private int GetBytesUsed()
        {
            int result;
            // Free arrays are counted as size times count in each class and then added to the
            // borrowed bytes.
            lock (_entries)
                result = _entries.Values.Sum(e => e.Size * e.Buffers.Count) + _bytesinuse;

            return result;
        }

        #endregion

        #endregion

    }
}
