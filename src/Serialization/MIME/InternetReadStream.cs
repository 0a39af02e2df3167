using Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Serialization.MIME
{
    /// This is a read-stream that encapsulates MIME documents that are pushed to the stream,
    /// the stream is only designed for reading/writing MIME-documents (either as bytes, or IMimeHeader/IMimeDocument) not any other type of data.
    /// 
    /// MIME Header provides a single unified way to get headers both in input and generated and will always provide valid and usefull results.
    /// Content difficulties are also handled by MIME derived class.
    /// 
    /// Position, Length is therefor invalid, doing a lot less errors by having an invalid exception.

    public abstract class InternetReadStream : InternetStream
    {
        #region Tracing

        public override bool ShowIO => base.ShowIO || ClassTrace.IsTraceEnabled(typeof(InternetReadStreamIOTraceFlag));

        #endregion

        private readonly MemoryStream _buffer;
        private readonly Queue<GetHeadersEvent> _headerwaiters;

        protected InternetReadStream() : base()
        {
            _buffer = new MemoryStream();
            _headerwaiters = new Queue<GetHeadersEvent>();

            AddHandler<FlushEvent>(ProcessFlush);
            AddHandler<GetHeadersEvent>(ProcessGetHeaders);
            AddHandler<MoveNextEvent>(ProcessMoveNext);
            AddHandler<ErrorEvent>(ProcessError);
        }

        /// <summary>
        /// Returns true when the MoveNext operation has iterated the read-stream a new item is ready for consumption (for reference look at StreamReader).
        /// </summary>
        public bool MoveNext()
        {
            // Blocks until the event is handled and rethrows its error. Result is true when a new
            // item is ready.
            return QueueEvent(new MoveNextEvent()).WaitAndValidate().Result;
        }

        protected override void OnStateChanged(StateBase sold, StateBase snew)
        {
            base.OnStateChanged(sold, snew);

            // on begin processing
            if (!(sold is Processing) && snew is Processing)
                OnBeginProcessing();


            if (snew is Failed f)
            {
                Warning($"W2376-01: internet stream [{this}] enter failed state:\n{f.Error.ToSummaryString()}");
            }
        }

        private void ProcessGetHeaders(GetHeadersEvent e)
        {
            try
            {
                // ToList copies the list, because the header list may be cleared when the next
                // item starts.
                e.Headers = OnGetHeaders().ToList();
                // yes, clone is required
                e.Complete(null);
            }
            catch (Exception err)
            {
                e.Complete(err);
            }
        }
        private void ProcessFlush(FlushEvent e)
        {
            ReportUnhandledEvent(e);
        }
        private void ProcessMoveNext(MoveNextEvent e)
        {
            OnMoveNext(e);
        }

        private void ProcessError(ErrorEvent e)
        {
            // An error that arrives after close is only logged, so a closed stream never moves to
            // Failed.
            if (State is Closed)
            {
                ReportUnhandledEvent(e);
                return;
            }
            SetState(new Failed(e.Error));
        }

        protected void ReportUnhandledEvent(object e)
        {
            Log.Warning("[{0}] state [{1}] event [{2}] unhandled.", this, State, e);
        }

        #region Stream Unused Properties / Methods

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotImplementedException();
        public override long Position { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        /// <summary>
        /// This only queues a FlushEvent, which is itself logged as unhandled. No data is pushed.
        /// </summary>
        public override void Flush()
        {
            Log.Warning("[{0}] flush ignored.", this);
            QueueEvent(new FlushEvent());
        }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotImplementedException();
        public override void SetLength(long value) => throw new NotImplementedException();
        /// <summary>
        /// Incoming bytes are queued as events and not processed inline, so the buffer contents
        /// must not change until the event is handled.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            QueueEvent(new WriteEvent(buffer, offset, count));
        }

        #endregion

        #region Events / Backend Bindings

        /// <summary>
        /// Binding to backend-read.
        /// </summary>
        protected abstract int ReadInput(byte[] buffer, int offset, int length);

        /// <summary>
        /// Move to next header
        /// </summary>
        protected abstract void OnMoveNext(MoveNextEvent e);

        /// <summary>
        /// Called when the stream enters the processing state.
        /// </summary>
        protected abstract void OnBeginProcessing();

        /// <summary>
        /// Called when input data is available for reading.
        /// </summary>
        protected abstract void OnDataAvailable();

        /// <summary>
        /// Returns the headers of the current item.
        /// </summary>
        protected abstract IEnumerable<IMimeHeader> OnGetHeaders();
        #endregion

        #region Internal / Public API

        /// <summary>
        /// Only available at the time of moving to next. 
        /// </summary>
        public IEnumerable<IMimeHeader> Headers
        {
            get
            {
                return GetHeaders();
            }
        }

        protected class GetHeadersEvent : InternetStream.InternetStreamWaitableEvent
        {
            public IEnumerable<IMimeHeader> Headers;
        }
        protected class MoveNextEvent : InternetStream.InternetStreamWaitableEvent
        {
            public bool Result;
        }

        /// <summary>
        /// Waits for the processing side, then wraps any handler error with this stream's identity.
        /// </summary>
        private IEnumerable<IMimeHeader> GetHeaders()
        {
            GetHeadersEvent e = new GetHeadersEvent();
            QueueEvent(e);
            e.Wait();
            if (e.Error != null)
                throw new ApplicationException($"[{this}] failed to read headers.", e.Error);
            return e.Headers;

        }

        #endregion
    }
}
