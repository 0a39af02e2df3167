/*
 * Client side of a named pipe link to another process's monitoring endpoint, run as a state
 * machine. Start queues a StartEvent; from Initial or Failed this resets the proxy and enters
 * Starting, which connects with a 500 ms timeout. Connecting sends an MIStatus monitor request and
 * waits for the remote status. After that the proxy enters Connected. A query moves it to Writing,
 * then Reading, which collects 4096-byte chunks until a full frame arrives. The frame completes
 * the query and returns the proxy to Connected. Async callbacks only queue events, and all pipe
 * state changes happen in the event handlers. Any error leads to Failed.
 */
using Common;
using Common.Stateful;
using MIF.Abstract;
using MIF.Data;
using MIF.Diagnostics;
using MIF.Serialization;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;

namespace MIF.Monitor
{
    public class MINamedPipeProxy : MIProxy
    {
        protected class Starting: StatefulObject.StateBase {}
        protected class Connecting : StatefulObject.StateBase { }
        protected class Connected : ConnectedState { }
        /// <summary>
        /// Carries the query that caused the write, so the reply can later be matched to it.
        /// </summary>
        protected class Writing:ConnectedState
        {
            public readonly MISourceBase.QueryEvent Trigger;
            public Writing(MISourceBase.QueryEvent e) { Trigger = e; }
        }
        protected class Reading : ConnectedState
        {
            /// <summary>
            /// Keeps the Writing state, so the query that started the exchange is still known when
            /// its reply arrives.
            /// </summary>
            public readonly Writing Previous;
            public Reading(Writing writing) { Previous = writing; }
        }

        protected class ConnectEvent : StatefulObject.EventBase
        {
            /// <summary>
            /// Set even when the connection failed. Error is the connect task's exception, or null
            /// on success.
            /// </summary>
            public NamedPipeClientStream Pipe { get; }
            public Exception Error{ get; }
            public ConnectEvent(NamedPipeClientStream pipe, Exception error) { Pipe = pipe; Error = error; }
        }
        protected class WriteBeginEvent : StatefulObject.EventBase
        {
            public byte[] Content;
            public WriteBeginEvent(byte[] content) { Content = content; }
        }
        protected class WriteCompleteEvent : StatefulObject.EventBase
        {
            public IAsyncResult AR { get; }
            public WriteCompleteEvent(IAsyncResult ar) { AR = ar; }
        }
        protected class ReadBeginEvent : StatefulObject.EventBase
        {
        }
        protected class ReadCompleteEvent : StatefulObject.EventBase
        {
            public readonly IAsyncResult AR;
            public ReadCompleteEvent(IAsyncResult ar) { AR = ar; }
        }
        protected class ReadEndEvent : StatefulObject.EventBase { }

        private NamedPipeClientStream _pipe;
        /// <summary>
        /// Gathers bytes across several reads until the serializer reports a complete frame. It is
        /// emptied after each frame and on restart.
        /// </summary>
        private readonly MemoryStream _readbuffer;
        /// <summary>
        /// Holds the pending BeginWrite, and _readar the pending BeginRead. Completions whose
        /// handle does not match are ignored, and a non-null _readar blocks a second read.
        /// </summary>
        private IAsyncResult _writear;
        private IAsyncResult _readar;

        public int PID { get; }
        public string PipeName { get; }
        protected NamedPipeClientStream Pipe => _pipe;

        public Exception Error => (this.State as Failed)?.Error;
        public MIStatus RemoteStatus { get; private set; }
        internal MISerializer Serializer { get; private set; }
        internal DateTime StartTime { get; private set; }

        public Process Process { get; }
        public event EventHandler StateChanged;
        /// <summary>
        /// Set when entering Failed and cleared on reaching Connected. ProcessError uses it to skip
        /// base error handling while in Connecting after an earlier failure.
        /// </summary>
        private bool _connerror;

        public MINamedPipeProxy(int pid, string pipename, Process process)
        {
            PID = pid;
            PipeName = pipename;
            Serializer = new MISerializer();
            Process = process;
            _readbuffer = new MemoryStream();

            AddHandler<ConnectEvent>(ProcessConnect);
            AddHandler<WriteBeginEvent>(ProcessWriteBegin);
            AddHandler<WriteCompleteEvent>(ProcessWriteComplete);
            AddHandler<ReadBeginEvent>(ProcessReadBegin);
            AddHandler<ReadCompleteEvent>(ProcessReadComplete);
            AddHandler<ReadEndEvent>(ProcessReadEnd);
        }

        public override string ToString() => "MINPP("+PipeName+")";
        protected override bool ShowState => ClassTrace.IsTraceEnabled(typeof(MIProxyStateTraceFlag));
        protected override bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(MIProxyEventsTraceFlag));
        protected bool ShowWarnings => ClassTrace.IsTraceEnabled(typeof(MIProxyWarningsTraceFlag));

        /// <summary>
        /// Runs the entry action of each new state. Connecting sends the status request, Writing
        /// sends the query, and Reading starts the first read.
        /// </summary>
        protected override void OnStateChanged(StatefulObject.StateBase sold, StatefulObject.StateBase snew)
        {
            base.OnStateChanged(sold, snew);
            if (snew is Starting)
                PipeConnect();
            else if (State is Connecting)
                SendStatusRequest();
            else if (State is Connected)
            {
                StartTime = DateTime.UtcNow;
                _connerror = false; 
            }
            else if (State is Writing state)
                SendRequest(state.Trigger);
            else if (State is Reading)
                QueueEvent(new ReadBeginEvent());
            else if ((State as Failed) != null)
                _connerror = true;
            // Raised after the entry action, with null event arguments.
            this.StateChanged?.Invoke(this, null);
        }

        private void SendRequest(QueryEvent e)
        {
            try
            {
                byte[] data;
                using (var ms = new MemoryStream())
                {
                    Serializer.SerializeFrame(e.Parameters, ms);
                    data = ms.ToArray();
                }
                // The write is queued as an event, so ProcessWriteBegin runs as its own step in
                // the event order.
                QueueEvent(new WriteBeginEvent(data));
            }
            catch (Exception xc) { QueueEvent(new ErrorEvent(xc)); }
        }
        private void SendStatusRequest()
        {
            try
            {
                MIStatus status = this.CreateStatusRequest();
                byte[] data;
                using (var ms = new MemoryStream())
                {
                    var serializer = new MISerializer();
                    serializer.SerializeFrame(status, ms);
                    data = ms.ToArray();
                }
                QueueEvent(new WriteBeginEvent(data));
            }
            catch (Exception xc) { QueueEvent(new ErrorEvent(xc)); }
        }

        private MIStatus CreateStatusRequest()
        {
            return new MIStatus
                   {
                    Flags = MIStatusFlags.MonitorRequest,
                    ProcessID = Process.GetCurrentProcess().Id
                   };
        }

        private void PipeConnect()
        {
            NamedPipeClientStream pipe;
            try
            {
                // Opens the pipe on the local machine for asynchronous I/O, which the BeginWrite
                // and BeginRead calls below use.
                pipe = new NamedPipeClientStream(".", this.PipeName, PipeDirection.InOut,PipeOptions.Asynchronous);
                // The continuation runs whatever the outcome and queues a ConnectEvent. On success
                // the exception is null; on timeout or failure it carries the error.
                pipe.ConnectAsync(500).ContinueWith(t => { return QueueEvent(new ConnectEvent(pipe, t.Exception)); });
            }
            catch (Exception xc) { Warning("##### "+xc.Message); }
        }
        private void ProcessConnect(ConnectEvent e)
        {
            StateBase state = State;
            // ConnectEvents that arrive in any state other than Starting are ignored.
            if (state is Starting)
            {
                if (e.Pipe.IsConnected)
                {
                    _pipe = e.Pipe;
                    SetState(new Connecting());
                }
                else
                {
                    // ConnectAsync reports its failure wrapped in an AggregateException.
                    // Unwrapping a single inner exception lets a timeout be recognised: a timeout
                    // fails silently, while other errors are also warned about when warnings
                    // tracing is on.
                    Exception error = NormalizeError(e.Error);
                    if ((error as TimeoutException) != null)
                    {
                        SetState(new Failed(error));
                    }
                    else
                    {
                        Warning(ShowWarnings,"E4093-07: MI/NPP proxy "+PipeName.Quote()+" failed [" + error.GetType().Name + "] in state [" +State+ "]:",
                        error.ToSummaryString());
                        SetState(new Failed(error));
                    }
                }
            }
        }
        protected override void ProcessStart(StartEvent e)
        {
            // A start is accepted only from Initial or Failed. The old pipe, pending operations
            // and buffered bytes are all discarded, so a restart begins clean.
            if (State is Initial || State is Failed)
            {
                _pipe?.Dispose();
                _pipe = null;
                _readar = null;
                _writear = null;
                _readbuffer.SetLength(0);
                SetState(new Starting());
            }
        }
        private void ProcessWriteBegin(WriteBeginEvent e)
        {
            try
            {
                // At most one write may be pending at a time.
                Assert(_writear == null);
                _writear = Pipe.BeginWrite(e.Content, 0, e.Content.Length, ar=> { QueueEvent(new WriteCompleteEvent(ar)); }, null);
            }
            catch(Exception xc) { QueueEvent(new ErrorEvent(xc)); }
        }
        private void ProcessWriteComplete(WriteCompleteEvent e)
        {
            // Completions for a write that no longer matches, such as one from a pipe dropped by a
            // restart that set _writear to null, are ignored.
            if (e.AR != _writear)
                return;
            try
            {
                Assert(e.AR == _writear);
                _writear = null;
                Pipe.EndWrite(e.AR);

                StateBase state = State;
                // After a query write the proxy moves to Reading, whose entry action starts the
                // read. After the status request it stays in Connecting and starts the read
                // directly.
                if (state is Writing writing)
                    SetState(new Reading(writing));
                else
                    QueueEvent(new ReadBeginEvent());
            }
            catch (Exception xc) { QueueEvent(new ErrorEvent(xc)); }
        }
        private void ProcessReadBegin(ReadBeginEvent e)
        {
            try
            {
                // Skipped when a read is already pending, so a second ReadBeginEvent does not
                // start an overlapping read.
                if (_readar == null)
                    {
                    byte[] buffer = new byte[4096];
                    // The buffer is passed as the async state, so ProcessReadComplete can get it
                    // back from the IAsyncResult.
                    _readar = Pipe.BeginRead(buffer, 0, buffer.Length, ar=> { QueueEvent(new ReadCompleteEvent(ar)); }, buffer);
                }
            }
            catch (Exception xc) { QueueEvent(new ErrorEvent(xc)); }
        }
        private void ProcessReadComplete(ReadCompleteEvent e)
        {
            if (e.AR != _readar)
                return;
            byte[] buffer = e.AR.AsyncState as byte[];
            int count;
            try
            {
                _readar = null;

                count = Pipe.EndRead(e.AR);
                // New bytes are always appended at the end, after earlier chunks of the same
                // frame.
                _readbuffer.Position = _readbuffer.Length;
                _readbuffer.Write(buffer, 0, count);
                // Completeness is checked before the byte count. For example, if a frame comes in
                // as reads of 4096 and then 1904 bytes, the first read is incomplete and starts
                // another, and the second ends the frame. A read of 0 bytes with an incomplete
                // frame means the pipe closed.
                if(IsReadMessageComplete())
                    QueueEvent(new ReadEndEvent());
                else if (0 < count)
                    QueueEvent(new ReadBeginEvent());
                else
                    throw new Exception("E4096-01: MI proxy pipe closed.");
            }
            catch (Exception xc) { QueueEvent(new ErrorEvent(xc)); }
        }
        private void ProcessReadEnd(ReadEndEvent e)
        {
            try
            {
                // Deserializes from the start of the buffer, then empties it completely, so the
                // next frame starts from an empty buffer.
                _readbuffer.Position = 0;
                object result = new MISerializer().DeserializeFrame(_readbuffer);
                _readbuffer.SetLength(0);

                Trace("M4095-05: ====> [" + result.GetType().Name + "]:", result.ToDebugString());

                StateBase state = State;
                // Connecting accepts only an MIStatus and Reading only an MIResult. Anything else
                // throws and becomes an ErrorEvent, which moves the proxy to Failed.
                if (state is Connecting)
                {
                    if(result is MIStatus status)
                    {
                        RemoteStatus = status;
                        SetState(new Connected());
                    }
                    else
                        throw new Exception("E4095-06: MI result [" + result + "] was unexpected in state [" + State + "].");
                }
                else if (state is Reading)
                {
                    if (result is MIResult mir)
                    {
                        // Completes the query that started this exchange, found through the
                        // Writing state kept in Reading.
                        QueryComplete(((Reading)state).Previous.Trigger, mir, null);
                    }
                    else
                        throw new Exception("E4095-09: MI result [" + result + "] was unexpected in state [" + State + "].");

                    SetState(new Connected());
                }
                else
                    throw new Exception("E4095-07: MI result [" + result +  "] was unexpected in state [" + State + "].");
            }
            catch (Exception xc) { QueueEvent(new ErrorEvent(xc)); }
        }

        /// <summary>
        /// Base handling is skipped only when an error arrives in Connecting after an earlier
        /// failure. A first error moves the proxy to Failed, and later errors while already Failed
        /// are reported as unhandled.
        /// </summary>
        protected override void ProcessError(ErrorEvent e)
        {
            if (!(State is Connecting && _connerror))
                base.ProcessError(e);
            if (!(State is Failed))
                SetState(new Failed(e.Error));
            else
                ReportUnhandledEvent(e);
        }
        /// <summary>
        /// Accepts a query only when Connected and returns whether it did. In any other state it
        /// logs a warning and returns false.
        /// </summary>
        protected override bool QueryStart(QueryEvent e)
        {
            bool triggered = false;
            if (State is Connected)
            {
                SetState(new Writing(e));
                triggered = true;
            }
            else
            {
                Warning("W4125-12: event ["+e+"] not allowed in state ["+State+"].");
            }
            return triggered;
        }
        public void Start()
        {
            QueueEvent(new StartEvent());
        }

        private bool IsReadMessageComplete()=> Serializer.IsFrameComplete(_readbuffer);

        /// <summary>
        /// Unwraps an AggregateException only when it holds exactly one inner exception; otherwise
        /// the error is returned unchanged.
        /// </summary>
        private Exception NormalizeError(Exception error)
        {
            AggregateException ax = error as AggregateException;
            if (ax != null && 1==ax.InnerExceptions.Count)
                error = ax.InnerExceptions[0];
            return error;
        }
    }
}
