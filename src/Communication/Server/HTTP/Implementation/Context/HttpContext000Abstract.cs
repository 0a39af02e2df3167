using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

using Common;
using Common.Statistics;
using Common.Stateful;

using Communication.Diagnostics;
using Communication.Interfaces.HTTP;
using Communication.Server.HTTP.Abstract;
using Communication.Server.HTTP.Readers;

namespace Communication.Server.HTTP.Implementation.Context
{
    public abstract partial class HttpContext000Abstract : HttpContextLocal, IHttpContextToResponse
    {
        /// <summary>
        /// Every context gets a process-wide unique ID at construction; Interlocked makes this
        /// correct when connections are accepted on several threads at once.
        /// </summary>
        protected HttpContext000Abstract()
        {
            _sequence = global::System.Threading.Interlocked.Increment(ref _seqseed);
        }

        // *********************** variables ***********************

        static int _seqseed;   // a sequence seed that gets incremented on every created context.

        /// <summary>
        /// Incremented only through GetNextRequestID, so the first request on a connection gets 1,
        /// the second on the same keep-alive connection gets 2, and so on.
        /// </summary>
        int _requestsequence;   // The sequence number that gets incremented on each request. Note that each request on a KA conneciton will have a different sequence number.
        int _sequence;   // an ID used to identify this context, used for diagnostics and identification.

        // ********************************************* PROPERTIES *********************************************

        protected bool Verbose { get => S.Verbose; }   // used for debug purposes. When set one will get more information out of the logging.

        /// <summary>
        /// Returning true makes CreatePerformanceEvent hand back null, so every performance helper
        /// must tolerate a null event.
        /// </summary>
        public virtual bool DisablePerformanceMonitoring { get; } = false;

        protected bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(HttpContextEventsTraceFlag));

        protected bool ShowState => ClassTrace.IsTraceEnabled(typeof(HttpContextStateTraceFlag));

        public override bool ShowHeaders => ClassTrace.IsTraceEnabled(typeof(HttpServerHeadersTraceFlag));

        internal bool ShowData => ClassTrace.IsTraceEnabled(typeof(HttpServerDataTraceFlag));

        public override bool ShowSummary => ClassTrace.IsTraceEnabled(typeof(HttpServerSummaryTraceFlag));

        internal bool ShowContext => ClassTrace.IsTraceEnabled(typeof(HttpServerContextTraceFlag));

        internal bool ShowTimers => false;

        internal bool ShowCertificates => ClassTrace.IsTraceEnabled(typeof(HttpServerCertificatesTraceFlag));

        /// <summary>
        /// Warnings are shown when any of three switches is on, so a verbose server logs them even
        /// if both trace flags are off.
        /// </summary>
        internal bool ShowWarnings => Verbose || ClassTrace.IsTraceEnabled(typeof(HttpServerVerboseTraceFlag)) || ClassTrace.IsTraceEnabled(typeof(HttpServerWarningsTraceFlag));

        public sealed override int ID => _sequence;

        public abstract HttpServerClientInfo Info { get; }

        protected abstract HttpLocalRequest Q { get; }

        protected abstract HttpLocalResponse R { get; }

        /// <summary>
        /// Relies on the internal state management to set this information correctly.
        /// </summary>
        public override System.Web.HttpRequestBase Request => Q;

        public override System.Web.HttpServerUtilityBase Server => S;

        /// <summary>
        /// Reads the endpoint from the live socket, so it is only meaningful while the connection
        /// is open.
        /// </summary>
        public override EndPoint ClientIP => Client.Client.RemoteEndPoint;

        public override EndPoint ServerIP => Client.Client.LocalEndPoint;

        // duration -- the duration from when the request was initially received or the last response 
        // completed those thins to when the response is delivered. Note that the times for the duration 
        // will be set long before the response is actually delivered.
        public abstract double Duration { get; }

        public abstract HttpRequestReader Reader { get; }

        /// <summary>
        /// Default properly to determine if the Reader is completed... 
        /// </summary>
        protected abstract bool IsContentReaderCompleted { get; }

        /// <summary>
        /// ProcessCleanupCompleted moves to Final only when this is true; overriding it to false
        /// keeps the context in Closing.
        /// </summary>
        protected virtual bool CanClose => true;

        // this is used for websockets.
        protected abstract bool IsProtocolSwitching { get; }

        public abstract Stream IO { get; }

        // this is an indicator that we MAY need to close... 
        protected abstract bool ShouldCloseConnection { get; }

        protected abstract bool IsHiWater { get; }

        // ************************************** Abstract Method *************************************

        protected abstract E QueueEvent<E>(E e);


        /// <summary>
        /// This is the method to enable/disable the idle timer event. The idle timeout timer is cleared once the head had been received.
        /// </summary>
        protected abstract void EnableIdleTimer(bool enable);


        protected abstract void StartRequest();

        protected abstract void StartResponse();

        /// <summary>
        /// The content reader must release any "paused" logic and its state must be ready to receive. 
        /// </summary>
        protected abstract bool IsReadyToReceive();

        /// <summary>
        /// This is the method that will call the code to execute the request and initiate the response sending.
        /// </summary>
        protected abstract void OnExecuteInitiate();

        /// <summary>
        /// Called from the continue event to call the sending code to initiate sending.
        /// </summary>
        protected abstract void OnExecuteAsyncStarted();

        protected abstract void OnExecuteAsyncWait();

        /// <summary>
        /// Callback to indicate execute is completed and response sending can begin...
        /// </summary>
        protected abstract void OnExecuteCompleted();


        /// <summary>
        /// Called on execute error, may be pre-headers or post headers. Also triggers response sending...
        /// </summary>
        /// <param name="error"></param>
        protected abstract void OnExecuteError(Exception error);


        /// <summary>
        /// The exception is passed by ref so a derived class can replace it before OnExecuteError
        /// sees it; ProcessExecuteError ignores the return value.
        /// </summary>
        protected abstract bool OnTranslateError(ref Exception ex);


        protected abstract void OnExecuteContinue();

        /// <summary>
        /// The OnSendComplete function is called when the response has been delivered.
        /// </summary>
        protected abstract void OnSendComplete();

        protected abstract void OnTransactionCompleted();

        /// <summary>
        /// This method is called when we cross from the Closing state to the Final state. This means that the connection has been closed
        /// and all of the streams, etc. should be cleaned up. NOTE: we need to be cleaning up when we close the stream and prior to transition
        /// to the Final state, or else, we have this naggining feeling of Dread......... 
        /// </summary>
        protected abstract void Cleanup();

        /// <summary>
        /// This is the hook for getting the physical data stream for the request.
        /// </summary>
        protected abstract void AcquireIOStream();

        protected abstract void SwitchToIOStream(Stream s);

        /// <summary>
        /// The condition is checked first so that nothing is formatted or allocated when the trace
        /// flag is off.
        /// </summary>
        protected void TraceDebug(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }

        private void TraceIO(string message, params object[] data) => TraceDebug(ShowIO, message, data);

        /// <summary>
        /// Suppressed by DisableTrace even when context or warning tracing is enabled.
        /// </summary>
        protected void Warning(string message, params object[] data) => Warning((ShowContext || ShowWarnings) && !DisableTrace, message, data);

        protected void Warning(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.CreateWarning().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }

        /// <summary>
        /// The null-conditional operators let this run after the socket is gone, leaving the
        /// address fields null.
        /// </summary>
        protected HttpContextInformation GetContextInformation() =>
            new HttpContextInformation
            {
                LocalAddress = Client.Client?.LocalEndPoint?.ToString(),
                RemoteAddress = Client.Client?.RemoteEndPoint?.ToString(),

                HttpMethod = Q.HttpMethod,
                VirtualPath = Q.Path,
            };


        internal int GetNextRequestID() => global::System.Threading.Interlocked.Increment(ref _requestsequence);


        /// <summary>
        /// Sending is never started directly from the response; it is queued so it runs in order
        /// with the other state machine events.
        /// </summary>
        void IHttpContextToResponse.InitiateSending() => QueueEvent(new SendStartEvent());

        protected virtual void OnEnterCompleted() { }

        protected virtual void OnLeaveExecute() { }

        protected virtual void EnterKeepAlive() { }

        /// <summary>
        /// Let derived class know that we are ending the WriteContent state... 
        /// </summary>
        protected virtual void LeaveWriteContent() { }

    }
}
