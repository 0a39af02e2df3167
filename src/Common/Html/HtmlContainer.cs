/*
 * Scopes an HTML element. Constructing a container begins the element on the writer, and Dispose
 * ends it. A per-thread "current" value is set to whatever Begin returned and restored to the
 * previous value on Dispose, so containers on one thread must be disposed in the reverse order of
 * their creation.
 */
using System;
using System.Threading;

namespace Common.Html
{
    public class HtmlContainer : IDisposable
    {
        static ThreadLocal<HtmlElement?> _current = new();

        readonly IHtmlWriter _writer;
        readonly HtmlElement? _previous;

        readonly HtmlElement _e;

        bool _disposed;

        public HtmlContainer(IHtmlWriter writer, HtmlElement e)
        {
            _writer = writer;
            this._e = e;
            _previous = _current.Value;
            _current.Value = writer.Begin(e);
        }

        public HtmlContainer CreateChild(HtmlElement e)
        {
            return new HtmlContainer(_writer, e);
        }

        public void Dispose()
        {
            if(false == _disposed)
            {
                // The flag makes repeated Dispose calls end the element only once.
                _disposed = true;
                _writer.End(this._e);
                _current.Value = _previous;
            }
        }
    }
}
