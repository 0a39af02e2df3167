/*
 * Keeps one LocalStreamContent per file path for as long as something else holds a reference to
 * it, through one lazily created process-wide instance. Lookups lower-case the path, so paths that
 * differ only in case share one content object, and a collected entry is recreated in its existing
 * slot. Clear hands each live content to a DisposalContext and empties the map.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using Common;

namespace DORLERIA.Local
{
    public class LocalStreamManager
    {
        private readonly Dictionary<string, WeakReference<LocalStreamContent>> _contents;

        public static LocalStreamManager Instance => _instance.Value;

        /// <summary>
        /// Default singleton private constructor
        /// </summary>
        private LocalStreamManager()
        {
            _contents = new Dictionary<string, WeakReference<LocalStreamContent>>();
        }

        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(LocalStreamManager));

        [Conditional("DEBUG")]
        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.Create(LogSeverity.pimp).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }

        public LocalStreamContent GetContent(string fullpath)
        {
            lock (_contents)
            {
                // Keys are lower-cased with the invariant culture, while the content is built from
                // the path as given. For example, for /A.txt and then /a.txt, the first call's
                // spelling is kept.
                string n = fullpath.ToLowerInvariant();

                WeakReference<LocalStreamContent> wr;
                LocalStreamContent content;
                if (_contents.TryGetValue(n, out wr))
                {
                    // The target was collected, so a new content replaces it in the same weak
                    // reference; GetContent never removes dictionary entries.
                    if( !wr.TryGetTarget(out content))
                    {
                        content = new LocalStreamContent(fullpath);
                        wr.SetTarget(content);
                    }
                }
                else
                {
                    content = new LocalStreamContent(fullpath);
                    _contents.Add(n, new WeakReference<LocalStreamContent>(content));
                }

                return content;
            }
        }

        public void Clear()
        {
            // Live contents are handed to the DisposalContext while the lock is held, and the
            // context's using block encloses the lock, so that block ends only after the lock is
            // released.
            using(DisposalContext dc = new DisposalContext(true))
            {
                lock (_contents)
                {
                    foreach(WeakReference<LocalStreamContent> wr in _contents.Values)
                    {
                        LocalStreamContent content;
                        if( wr.TryGetTarget(out content))
                        {
                            dc.AddDisposal(content);
                        }
                    }

                    _contents.Clear();
                }
            }
        }

        ////////////////////////////////

        private static readonly Lazy<LocalStreamManager> _instance = new Lazy<LocalStreamManager>( () => { return new LocalStreamManager(); });
    }
}
