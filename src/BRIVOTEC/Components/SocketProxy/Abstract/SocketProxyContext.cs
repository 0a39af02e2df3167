/*
 * Forms the abstract base for socket proxy contexts, which receive socket and relay events.
 * Subclasses must handle the read and write start and complete events for both the socket side and
 * the relay side. The connect handlers and RelayClosed throw NotImplementedException unless a
 * subclass overrides them, and SocketError ignores its event. Queued events go through the owning
 * service, and logging goes out under the context's own name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using BRIVOTEC.Components.SocketProxy.Events;
using BRIVOTEC.Components.SocketProxy.Events.Abstract;
using BRIVOTEC.Diagnostics;

using Common;
using Common.Stateful;

namespace BRIVOTEC.Components.SocketProxy.Abstract
{
    internal abstract class SocketProxyContext : ISocketProxyContext
    {
        public abstract void SocketWriteStart(SocketWriteStartEvent e);
        public abstract void SocketWriteComplete(SocketWriteCompleteEvent e);
        public abstract void SocketReadStart(SocketReadStartEvent e);
        public abstract void SocketReadComplete(SocketReadCompleteEvent e);
        public abstract void RelayWriteStart(RelayWriteStartEvent e);
        public abstract void RelayWriteComplete(RelayWriteCompleteEvent e);
        public abstract void RelayReadStart(RelayReadStartEvent e);
        public abstract void RelayReadComplete(RelayReadCompleteEvent e);

        protected ISocketProxyService Parent { get; }


        public SocketProxyContext(ISocketProxyService parent)
        {
            this.Parent = parent;
        }

        /// <summary>
        /// Is true when class tracing is on for SocketProxyIOTraceFlag. It is virtual, so a
        /// subclass can force I/O tracing on or off.
        /// </summary>
        protected virtual bool ShowIO => ClassTrace.IsTraceEnabled(typeof(SocketProxyIOTraceFlag));
        /// <summary>
        /// Is always false, so any trace guarded by it never logs.
        /// </summary>
        protected bool ShowVerbose => false;

        /// <summary>
        /// In builds without DEBUG, both the call and the work of building its arguments are
        /// removed.
        /// </summary>
        [Conditional("DEBUG")]
        protected void Trace(bool condition, string message)
        {
            if (condition)
                Log.Create(LogSeverity.network).WithHeader("[{0,-30}] {1}", this, message).Submit();
        }

        /// <summary>
        /// Unlike Trace, this runs in every build. The extra data is attached to the log entry.
        /// </summary>
        protected void Warning(bool condition, string message, params object[] data)
        {
            if (condition)
                Log.Create(LogSeverity.warning).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }

        /// <summary>
        /// Returns an empty sequence unless a subclass exposes its relay streams.
        /// </summary>
        public virtual IEnumerable<object> GetRelayStreams() { yield break; }

        /// <summary>
        /// Follows the dispose pattern: cleanup lives in Dispose(bool), which is empty here.
        /// </summary>
        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }

        protected virtual void Dispose(bool disposing) { }

        public virtual void SocketError(SocketErrorEvent e) { /* no logic */ }
        public virtual void SocketConnectStart(SocketConnectStartEvent e) { throw new NotImplementedException(); }
        public virtual void SocketConnectComplete(SocketConnectCompleteEvent e) { throw new NotImplementedException(); }
        public virtual void RelayConnectStart(RelayConnectStartEvent e) { throw new NotImplementedException(); }
        public virtual void RelayClosed(RelayClosedEvent e) { throw new NotImplementedException(); }

        /// <summary>
        /// Callers must use the returned event, because the parent's queue may return a different
        /// instance.
        /// </summary>
        protected T QueueEvent<T>(T e)
        {
            e = Parent.QueueEvent<T>(e);
            return e;
        }
    }
}
