/*
 * Serves a local file as stream content, opening it lazily and reusing a digest computed earlier
 * for the same unchanged file. The constructor looks the full path up in LocalStateCache and keeps
 * the entry only when its recorded write time equals the file's current one; OriginalDigest then
 * returns that digest instead of the base value. When a digest is computed, SetDigest stores it
 * back in the cache if the file has not been written since the stream was opened.
 */
using System;
using System.IO;
using System.Linq;

using DORLERIA.Content;

using Common;

namespace DORLERIA.Local
{
    public class LocalStreamContent : DynamicStreamContent, IProvideChangeTime
    {
        private readonly string _path;
        private Stream _stream;
        private LocalStateData _lsd;     // this is a hack to transport the existing digest into the end result
        private DateTime _openedWriteTime;

        public DateTime Incarnation => File.GetCreationTimeUtc(_path);
        public DateTime ChangeTime => File.GetLastWriteTimeUtc(_path);

        public LocalStreamContent(string path)
        {
            // The path is made absolute so that cache keys match however the path was given; a
            // missing file throws here.
            _path = Path.GetFullPath(path);

            if (!File.Exists(_path))
            {
                throw new FileNotFoundException("E2506-07: local file was not found.", _path);
            }

            LocalStateData lsd;
            FileInfo info = new FileInfo(_path);
            if (LocalStateCache.Instance.Lookup(_path, out lsd))
            {
                if (lsd.ChangeTime == info.LastWriteTimeUtc)
                {
                    _lsd = lsd;
                }
            }

            // The size is read once, at construction, and queued to the base class as an event.
            QueueEvent(new SetFileSizeEvent(info.Length));
        }

        protected override bool KeepWhenPinned => false;

        protected override bool Verbose => base.Verbose || ClassTrace.IsTraceEnabled(typeof(LocalStreamContent));

        public override string ToString()
        {
            return GetType().Name + "(" + ID + ")";
        }

        protected override Stream AcquireStream()
        {
            if( _stream == null)
            {
                // The write time is captured when the stream is opened so that SetDigest can tell
                // whether the file changed while it was being read.
                _openedWriteTime = File.GetLastWriteTimeUtc(_path);
                _stream = File.OpenRead(_path);
            }

            return _stream;
        }

        protected override void CloseStream()
        {
            if (_stream != null)
            {
                _stream.Dispose();
                _stream = null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            CloseStream();
            base.Dispose(disposing);
        }

        public override byte[] OriginalDigest => _lsd == null ? base.OriginalDigest : _lsd.Digest;

        protected override void SetDigest(DigestCompletedEvent e)
        {
            base.SetDigest(e);

            FileInfo info = new FileInfo(_path);
            // The cache entry records the write time taken when the stream was opened, and only when
            // the file has not changed since then. A file changed later will mismatch at the next lookup.
            if (info.LastWriteTimeUtc == _openedWriteTime)
            {
                LocalStateCache.Instance.Update(_path, _openedWriteTime, e.Digest);
            }
        }

        protected override bool ShouldCountReader(MultiplexReadStream reader)
        {
            return true;
        }
    }
}
