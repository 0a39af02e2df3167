using System;
using System.Diagnostics;
using System.Text;
using System.Web;
using Common;
using Communication.Server.HTTP.Abstract;
using Communication.Diagnostics;

namespace Communication.Server.HTTP.Implementation.Response {
    /// <summary>
    /// represents an HTTP response
    /// </summary>
    public abstract partial class HttpResponse00Abstract : HttpResponseBase, IHttpResponseToWriteStream {

        /// <summary>
        /// locally managed ID
        /// </summary>
        protected int ID { get; }

        /// <summary>
        /// size of chuck (bytes)
        /// </summary>
        protected const long DefaultChunkSize = 65536L;

        /// <summary>
        /// show flag for events
        /// </summary>
        protected bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(HttpResponseEventsTraceFlag));

        /// <summary>
        /// show flag for state
        /// </summary>
        protected bool ShowState => ClassTrace.IsTraceEnabled(typeof(HttpResponseStateTraceFlag));

        /// <summary>
        /// show flag for summary
        /// </summary>
        protected bool ShowSummary => Context.ShowSummary;

        /// <summary>
        /// show flag for headers
        /// </summary>
        protected bool ShowHeaders => Context.ShowHeaders;

        /// <summary>
        /// show flag for IO
        /// </summary>
        protected bool ShowIO => Context.ShowIO;

        /// <summary>
        /// context local
        /// </summary>
        protected abstract HttpContextLocal Context { get; }

        /// <summary>
        /// context to peripheral
        /// </summary>
        internal IHttpContextToResponse C2R => (IHttpContextToResponse)Context;

        /// <summary>
        /// current request
        /// </summary>
        protected abstract HttpLocalRequest Request { get; }

        /// <summary>
        /// context current state
        /// </summary>
        protected abstract StateBase State { get; }

        /// <summary>
        /// support for synchronous access to state object
        /// </summary>
        protected object StateLock { get; }

        /// <summary>
        /// support for chunked trans
        /// </summary>
        protected abstract bool IsChunkedTransferEncodingSupported { get; }

        /// <summary>
        /// create new instance
        /// </summary>
        public HttpResponse00Abstract() {
            // The lock object exists before any derived constructor registers handlers or writes
            // headers.
            StateLock = new object();
        }
        
        /// <summary>
        /// make text string
        /// </summary>
        /// <returns>text string</returns>
        public override System.String ToString() {
            // Reads Context and Request, so it depends on both being available whenever the object
            // is formatted, including in trace output.
            return GetType().Name + "(" + Context.ID.ToString() + ", " + Request.LocalRequestID.ToString() + ")";
        }

        /// <summary>
        /// handle header
        /// </summary>
        /// <param name="header">header to trace</param>
        protected abstract void TraceHeader(string header);

        /// <summary>
        /// look if content is ready for transfer
        /// </summary>
        /// <returns>true in case of data is available for reading</returns>
        internal abstract bool HasPendingContent();

        /// <summary>
        /// service trace message
        /// </summary>
        /// <param name="message">message to preset</param>
        /// <param name="data">objects to format in the message (optional)</param>
        [Conditional("VERBOSE")]
        protected void Trace(string message, params object[] data) {
            // Because of the Conditional attribute, calls and their argument evaluation vanish
            // unless VERBOSE is defined at compile time.
            Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }

        /// <summary>
        /// service warning message 
        /// </summary>
        /// <param name="message">message to preset</param>
        /// <param name="data">objects to format in the message (optional)</param>
        protected void Warning(string message, params object[] data) {
            Log.CreateWarning().WithHeader(message).WithData(data).Submit();
        }

        /// <summary>
        /// process cleanup
        /// </summary>
        protected virtual void OnCleanup() {
            // nothing special to do
        }

        /// <summary>
        /// convert event argument to call to state machine
        /// </summary>
        /// <param name="e">event to convert</param>
        /// <returns>queued event</returns>
        protected abstract T QueueEvent<T>(T e);

        /// <summary>
        /// handle write-content argument
        /// </summary>
        void IHttpResponseToWriteStream.WriteContent(byte[] buffer, int offset, int count) {
            // The writer blocks until the state machine has processed the write, and an exception
            // it recorded is raised here through the wait.
            var e = QueueEvent(new WriteContentEvent(buffer, offset, count));
            e.WaitAndValidate();
        }

        /// <summary>
        /// build header name-value cache
        /// </summary>
        protected virtual void OnComposeHeader(StringBuilder sb) {
            // nothing special to do
        }

        /// <summary>
        /// represents a state in the HTTP response lifecycle
        /// </summary>
        protected abstract class StateBase {

            /// <summary>
            /// represent something as a string
            /// </summary>
            /// <returns></returns>
            public override string ToString() {
                return GetType().Name;
            }
        }

        /// <summary>
        /// custom state for sending content
        /// </summary>
        protected abstract class SendingState : StateBase {
            // nothing special to do
        }

        /// <summary>
        /// initial state
        /// </summary>
        protected class Initial : StateBase, IAllowHeaderWriting {
            // none
        }

        /// <summary>
        /// accept write operations, not allowed to read
        /// </summary>
        protected class ContentBuffering : StateBase, IAllowHeaderWriting, IAllowContentWriting {
            // none yet, may store temporarily the first write calls
        }

        /// <summary>
        /// sending buffered content
        /// </summary>
        protected class SendBuffered : SendingState {
            // nothing special to do
        }

        /// <summary>
        /// sending empty content
        /// </summary>
        protected class SendEmptyContent : SendingState {
            // nothing special to do
        }

        /// <summary>
        /// sending chunked content
        /// </summary>
        protected class SendChunked : SendingState, IAllowContentWriting {
            /// <summary>
            /// the final write indicates finish
            /// </summary>
            public bool HandlerFinished;
        }

        /// <summary>
        /// signaled to peripheral that content sending is complete
        /// </summary>
        protected class SendCompleted : StateBase {
            // nothing special to do
        }

        /// <summary>
        /// signal for response completion
        /// </summary>
        protected class Final : StateBase {
            // nothing special to do
        }

        /// <summary>
        /// base class for all events
        /// </summary>
        protected abstract class HttpResponseEvent {
            public override string ToString() {
                return GetType().Name;
            }
        }

        /// <summary>
        /// base class for waitable events
        /// </summary>
        protected abstract class HttpResponseWaitableEvent : WaitableEvent {
            public override string ToString() {
                return GetType().Name;
            }
        }

        /// <summary>
        /// write content
        /// </summary>
        protected class WriteContentEvent : HttpResponseWaitableEvent {
            /// <summary>
            /// buffer of content to write
            /// </summary>
            public readonly byte[] Buffer;
            /// <summary>
            /// first read position relative to buffer
            /// </summary>
            public readonly int Offset;
            /// <summary>
            /// number of bytes in the range
            /// </summary>
            public readonly int Length;
            /// <summary>
            /// make new instance
            /// </summary>
            public WriteContentEvent(byte[] buffer, int offset, int length) {
                this.Buffer = buffer;
                this.Offset = offset;
                this.Length = length;
            }
            /// <summary>
            /// get text representation
            /// </summary>
            /// <returns>text object</returns>
            public override string ToString() {
                // Only the length is shown, so traces never include the payload bytes.
                return base.ToString() + "(" + this.Length.ToString() + ")";
            }
        }

        /// <summary>
        /// write-finish event
        /// </summary>
        protected class WriteFinishEvent : HttpResponseEvent {
            // nothing special to do
        }

        /// <summary>
        /// read header event
        /// </summary>
        protected class ReadHeaderEvent : HttpResponseWaitableEvent {

            /// <summary>
            /// buffer of content to write
            /// </summary>
            public readonly byte[] Buffer;

            /// <summary>
            /// first read position relative to buffer
            /// </summary>
            public readonly int Offset;

            /// <summary>
            /// number of bytes in the range
            /// </summary>
            public readonly int Length;

            /// <summary>
            /// final number of read data
            /// </summary>
            public int Result;

            /// <summary>
            /// make new instance
            /// </summary>
            public ReadHeaderEvent(byte[] buffer, int offset, int length) {
                this.Buffer = buffer;
                this.Offset = offset;
                this.Length = length;
            }

        }

        /// <summary>
        /// read content event
        /// </summary>
        protected class ReadContentEvent : HttpResponseWaitableEvent {

            /// <summary>
            /// buffer of content to write
            /// </summary>
            public readonly byte[] Buffer;
            /// <summary>
            /// first read position relative to buffer
            /// </summary>
            public readonly int Offset;
            /// <summary>
            /// number of bytes in the range
            /// </summary>
            public readonly int Length;
            /// <summary>
            /// final number of read data
            /// </summary>
            public int Result;

            /// <summary>
            /// make new instance
            /// </summary>
            public ReadContentEvent(byte[] buffer, int offset, int length) {
                this.Buffer = buffer;
                this.Offset = offset;
                this.Length = length;
            }

            /// <summary>
            /// make text object
            /// </summary>
            /// <returns>text object</returns>
            public override string ToString() {
                return base.ToString() + "(" + this.Length.ToString() + ", " + this.Result.ToString() + ")";
            }

        }

        /// <summary>
        /// cleanup this context
        /// </summary>
        protected class CleanupEvent : HttpResponseEvent {
            // nothing special to do
        }

    }

} // namespace Communication.Server.HTTP.Implementation.Response
