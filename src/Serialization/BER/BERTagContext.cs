/*
 * Keeps a per-thread current tag context as a chain: each new context becomes current and
 * remembers the previous one, and Dispose puts the previous one back. GetDescriptor reads the
 * current context's TagSet, or TagSet.Universal when there is none. Contexts must be disposed in
 * reverse order of creation, because Dispose restores whatever was current when that context was
 * made.
 */
using System;
using System.Threading;

namespace Serialization.BER
{
    public class BERTagContext : IDisposable
    {
        private static ThreadLocal<BERTagContext> _current = new ThreadLocal<BERTagContext>();

        private BERWriter _writer; // can be null
        private bool _disposed;
        private bool _objecttags;
        private BERTagContext _previous;

        public static TagDescriptor GetDescriptor(Tag tag)
        {
            TagSet filter = null;

            if ((_current.Value != null) && (_current.Value.Tags != null))
            {
                filter = _current.Value.Tags;
            }

            if (filter == null)
            {
                filter = TagSet.Universal;
            }

            return filter.GetDescriptor(tag);
        }

        public TagSet Tags { get; set; }

        public BERTagContext()
        {
            _previous = _current.Value;
            _current.Value = this;
        }

        public BERTagContext(BERWriter writer) : this()
        {
            _writer = writer;
            // The writer's UseObjectTags is saved here and written back on Dispose, so changes
            // made inside the context are undone.
            _objecttags = writer.UseObjectTags;
        }

        public void Dispose()
        {
            // A second Dispose does nothing.
            if (!_disposed)
            {
                if (_writer != null)
                {
                    _writer.UseObjectTags = _objecttags;
                }


                _current.Value = _previous;
                _disposed = true;
            }
        }
    }
}
