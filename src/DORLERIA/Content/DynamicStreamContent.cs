using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using Common;
using DORLERIA.Diagnostics;
using DORLERIA.Streams;

namespace DORLERIA.Content
{
    /// <summary>
    /// Stream content whose bytes come from a stream the subclass acquires (a local file, an archive
    /// entry, a stream given to it). Each GetContent returns a reader of its own over that one
    /// stream. The SHA-256 digest is computed from the bytes as the readers read them in order, so
    /// content that was read once knows its digest; CalculateDigest reads what no reader has read
    /// yet. The events of the content (its size, its completed digest) are processed one at a time,
    /// in the order they were queued.
    /// </summary>
    public abstract class DynamicStreamContent : IDynamicStreamContent, IMultiplexStreamSource
    {
        private static long _seed;

        private readonly object _lockobj = new object();
        private readonly HashSet<object> _pinners = new HashSet<object>();
        private readonly HashSet<MultiplexReadStream> _readers = new HashSet<MultiplexReadStream>();
        private readonly Machine _machine;
        private readonly IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        private long _hashposition;
        private byte[] _computeddigest;
        private byte[] _digest;
        private long? _filesize;
        private object _selectedrepository;
        private Stream _stream;
        private bool _disposed;

        protected DynamicStreamContent()
        {
            // Interlocked increment keeps IDs unique when instances are built on several threads.
            ID = Interlocked.Increment(ref _seed);
            _machine = new Machine(this);
            _machine.AddHandler<SetFileSizeEvent>(e => _filesize = e.FileSize);
            _machine.AddHandler<DigestCompletedEvent>(SetDigest);
        }

        #region Events

        /// <summary>
        /// The size of the content became known.
        /// </summary>
        protected class SetFileSizeEvent
        {
            public long FileSize { get; }

            public SetFileSizeEvent(long filesize)
            {
                FileSize = filesize;
            }

            public override string ToString() => GetType().Name + "(" + FileSize + ")";
        }

        /// <summary>
        /// The last byte of the content was hashed.
        /// </summary>
        protected class DigestCompletedEvent
        {
            public byte[] Digest { get; }

            public DigestCompletedEvent(byte[] digest)
            {
                Digest = digest;
            }

            public override string ToString() => GetType().Name + "(" + Digest.To20String() + ")";
        }

        private sealed class Machine : EventStateMachine<object, string>
        {
            private readonly DynamicStreamContent _parent;

            public Machine(DynamicStreamContent parent) : base("Open")
            {
                _parent = parent;
                DebugTag = parent.GetType().Name;
            }

            protected override void OnAfterEventProcess(object e)
            {
                base.OnAfterEventProcess(e);

                if (_parent.ShowEvents)
                    Log.CreateDebug().WithHeader("[{0,-30}] M4835-12: ----- [{1}]", _parent, e).Submit();
            }
        }

        /// <summary>
        /// Returns the event passed in.
        /// </summary>
        protected T QueueEvent<T>(T e)
        {
            _machine.QueueEvent(e);
            return e;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Process-unique, for diagnostics.
        /// </summary>
        public long ID { get; }

        public virtual byte[] OriginalDigest => _digest;
        public long? FileSize => _filesize;
        public string Source => null;
        public bool IsAggregated => false;
        public IDynamicContentSource ContentSource => null;
        public object SelectedRepository => _selectedrepository;

        /// <summary>
        /// Content placed into a repository is read from there.
        /// </summary>
        public bool IsInRepository => _selectedrepository != null;
        public virtual bool IsDynamic => !IsInRepository;

        protected virtual bool Verbose => false;
        public virtual bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(StreamContentEventsTraceFlag));

        /// <summary>
        /// Only for subclasses that count their readers (ShouldCountReader): while the content is
        /// pinned, the stream stays acquired after the last reader is gone.
        /// </summary>
        protected virtual bool KeepWhenPinned => true;

        #endregion

        public override string ToString() => GetType().Name + "(" + ID + ")";

        /// <summary>
        /// Called once for each acquisition; the stream is read at absolute positions and must be
        /// seekable.
        /// </summary>
        protected abstract Stream AcquireStream();

        /// <summary>
        /// Releases the acquired stream; it may be called when nothing is acquired.
        /// </summary>
        protected abstract void CloseStream();

        /// <summary>
        /// A counted reader releases the stream when it is the last one (see KeepWhenPinned);
        /// otherwise the stream stays acquired until the content is closed.
        /// </summary>
        protected virtual bool ShouldCountReader(MultiplexReadStream reader) => false;

        protected virtual void SetDigest(DigestCompletedEvent e)
        {
            _digest = e.Digest;
        }

        public void SetSelectedRepository(object argument)
        {
            _selectedrepository = argument;
        }

        public Stream GetContent()
        {
            if (_disposed)
                throw new ObjectDisposedException(ToString(), "E4835-11: stream content [" + this + "] was closed.");

            return new MultiplexReadStream(this);
        }

        /// <summary>
        /// Reads the bytes that were not hashed yet, unless the digest is known.
        /// </summary>
        public byte[] CalculateDigest()
        {
            if (OriginalDigest is byte[] known)
                return known;

            using (var reader = new MultiplexReadStream(this))
            {
                lock (_lockobj)
                {
                    reader.Position = _hashposition;
                }
                var buffer = new byte[81920];
                while (reader.Read(buffer, 0, buffer.Length) > 0)
                {
                }
                CompleteDigest(reader.Length);
            }

            return OriginalDigest ?? _computeddigest;
        }

        #region Pinning

        /// <summary>
        /// Pinning twice with the same requestor counts once.
        /// </summary>
        public bool Pin(object requestor)
        {
            requestor = requestor ?? throw new ArgumentNullException(nameof(requestor));
            lock (_lockobj)
            {
                return _pinners.Add(requestor);
            }
        }

        public bool UnPin(object requestor)
        {
            requestor = requestor ?? throw new ArgumentNullException(nameof(requestor));
            lock (_lockobj)
            {
                return _pinners.Remove(requestor);
            }
        }

        #endregion

        #region IMultiplexStreamSource

        long IMultiplexStreamSource.RegisterReader(MultiplexReadStream reader)
        {
            long length;
            bool sizeknown;

            lock (_lockobj)
            {
                length = GetStream().Length;
                sizeknown = _filesize != null;

                if (ShouldCountReader(reader))
                    _readers.Add(reader);
            }

            if (!sizeknown)
                QueueEvent(new SetFileSizeEvent(length));

            return length;
        }

        void IMultiplexStreamSource.UnRegisterReader(MultiplexReadStream reader)
        {
            lock (_lockobj)
            {
                if (_readers.Remove(reader) && _readers.Count == 0 && !(KeepWhenPinned && 0 < _pinners.Count))
                    ReleaseStream();
            }
        }

        int IMultiplexStreamSource.ReadAcquiredStream(long position, byte[] buffer, int offset, int count)
        {
            int n;
            long length;

            lock (_lockobj)
            {
                var stream = GetStream();
                stream.Position = position;
                n = stream.Read(buffer, offset, count);
                length = stream.Length;

                // Only bytes that continue the hashed part are hashed; a reader that skips ahead
                // leaves the rest to a later reader or to CalculateDigest.
                if (_computeddigest == null && position <= _hashposition && _hashposition < position + n)
                {
                    var skip = (int)(_hashposition - position);
                    _hash.AppendData(buffer, offset + skip, n - skip);
                    _hashposition += n - skip;
                }
            }

            CompleteDigest(length);

            return n;
        }

        #endregion

        private Stream GetStream()
        {
            if (_disposed)
                throw new ObjectDisposedException(ToString(), "E4835-11: stream content [" + this + "] was closed.");

            return _stream ??= AcquireStream();
        }

        private void ReleaseStream()
        {
            _stream = null;
            CloseStream();
        }

        private void CompleteDigest(long length)
        {
            byte[] digest = null;

            lock (_lockobj)
            {
                if (_computeddigest == null && _hashposition == length)
                    digest = _computeddigest = _hash.GetHashAndReset();
            }

            if (digest != null)
                QueueEvent(new DigestCompletedEvent(digest));
        }

        #region IDisposable

        public void Close() => Dispose();

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                lock (_lockobj)
                {
                    _disposed = true;
                    ReleaseStream();
                }
                _machine.Dispose();
            }
        }

        #endregion
    }
}
