/*
 * Runs a named-pipe server that receives framed MI requests, answers them, and forwards MI query
 * events to the MI manager. All work happens in handlers for queued events. StartEvent moves the
 * object from Initial to Running. Entering Running queues PipeInitiateEvent, which opens a pipe
 * instance and waits for a client. Each connected client gets a PipeContext and loops through
 * ReadStart, ReadComplete (bytes accumulate until the serializer sees a whole frame),
 * TransactBegin, WriteStart and WriteComplete, then resets and reads again. _waitingpipe holds the
 * instance still waiting for a client, and _pipes maps connected pipes to their contexts.
 */
using Common;
using Common.Stateful;
using MIF.Abstract;
using MIF.Converters;
using MIF.Data;
using MIF.Extensions;
using MIF.Serialization;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;

namespace MIF.Provider
{
    /// <summary>An <see cref="MIProvider"/> implementation that accepts input queries via a <see cref="NamedPipeServerStream"/>.</summary>
    public class MINamedPipeProvider : MIProvider
    {
        // Private Properties

        private NamedPipeServerStream _waitingpipe;
        /// <summary>
        /// Maps each connected pipe to its context. An entry is added in ProcessPipeConnected and
        /// removed in ContextClose.
        /// </summary>
        private Dictionary<NamedPipeServerStream, PipeContext> _pipes;

        /// <summary>Gets the response pipe name for the current process.</summary>
        private readonly Lazy<string> _pipename;

        /// <summary>Gets the name of the pipe being monitored.</summary>
        public string PipeName { get { return _pipename.Value; } }

        /// <summary>
        /// One serializer instance does all of it: checks whether a frame is complete, decodes
        /// requests and encodes responses.
        /// </summary>
        private MISerializer Serializer { get; }

        // Construction

        public
        MINamedPipeProvider() : base()
        {
            // The name, and the trace that reports it, are computed only when PipeName is first
            // read, normally by the first CreatePipe call.
            _pipename = new Lazy<string>(ValidatePipeName);
            _pipes = new Dictionary<NamedPipeServerStream, PipeContext>();

            Serializer = new MISerializer();

            // Each event type routes to exactly one handler. Async I/O callbacks never act
            // directly; they queue one of these events.
            AddHandler<StartEvent>(ProcessStart);
            AddHandler<DisposeEvent>(ProcessDispose);
            AddHandler<PipeInitiateEvent>(ProcessPipeInitiate);
            AddHandler<PipeConnectedEvent>(ProcessPipeConnected);
            AddHandler<ReadStartEvent>(ProcessReadStart);
            AddHandler<ReadCompleteEvent>(ProcessReadComplete);
            AddHandler<WriteStartEvent>(ProcessWriteStart);
            AddHandler<WriteCompleteEvent>(ProcessWriteComplete);
            AddHandler<PipeErrorEvent>(ProcessPipeError);
            AddHandler<MISourceBase.QueryEvent>(ProcessQuery);
        }

        /// <summary>
        /// Event display is switched on by its own trace flag type.
        /// </summary>
        protected override
        bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(Diagnostics.MINamedPipeProviderEventsTraceFlag));

        /// <summary>
        /// Verbose output is on when the base enables it or this class's verbose trace flag is set.
        /// </summary>
        protected override
        bool Verbose => base.Verbose || ClassTrace.IsTraceEnabled(typeof(Diagnostics.MINamedPipeProviderVerboseTraceFlag));

        // Object Overrides

        public override string ToString() => GetType().Name;

        protected void
        TraceIO(string message, params object[] data)
        {
            // Wire-level traces are emitted only when the base ShowIO switch is on, and they are
            // logged at network severity.
            if (ShowIO)
            {
                Log.Create(LogSeverity.network).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }

        private string ValidatePipeName()
        {
            // The name is derived from the current process id, so each process listens on its own
            // pipe.
            var result = MIPipeNameGenerator.GetPipeName(Process.GetCurrentProcess().Id);
            Trace(Verbose, "M4093-08: using pipe " + result.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " for MI provider.");
            return result;
        }

        /// <summary>
        /// Reads are done in 4096-byte chunks. One buffer is allocated per ReadStartEvent and
        /// reused when that event is requeued.
        /// </summary>
        private byte[]
        AllocateBuffer() => new byte[4096];

        // Public Methods

        public void
        Start() => QueueEvent(new StartEvent());

        // State Machine Behaviors

        protected override
        void OnStateChanged(StatefulObject.StateBase sold, StatefulObject.StateBase snew)
        {
            // The base transition runs first. Only after it does entering Running start the first
            // listen.
            base.OnStateChanged(sold, snew);

            if (snew is Running)
            {
                QueueEvent(new PipeInitiateEvent());
                return;
            }

            if (snew is StatefulObject.Final)
            {
                // Disposing the pipe still waiting for a client makes a later EndWaitForConnection
                // throw ObjectDisposedException, which ProcessPipeConnected treats as the end of
                // the accept loop.
                _waitingpipe?.Dispose();
            }
        }

        // Host State Classes

        protected class Running : StatefulObject.StateBase { }

        // Events

        /// <summary>Represents an <see cref="EventBase"/> that contains a context for a pipe transaction sequence.</summary>
        protected class PipeContextEvent : EventBase
        {
            /// <summary>
            /// The connection this event belongs to.
            /// </summary>
            public PipeContext PC { get; }

            public
            PipeContextEvent(PipeContext pc) : base() => PC = pc;
        }

        protected class StartEvent : EventBase { }

        protected class PipeInitiateEvent : EventBase { }

        protected class PipeConnectedEvent : EventBase
        {
            /// <summary>
            /// Handed back to EndWaitForConnection to finish the wait.
            /// </summary>
            public IAsyncResult AR { get; }

            public
            PipeConnectedEvent(IAsyncResult ar) : base() => AR = ar;
        }

        protected class PipeErrorEvent : PipeContextEvent
        {
            /// <summary>
            /// The exception that ended I/O on the pipe; it is logged in ProcessPipeError.
            /// </summary>
            public readonly Exception Error;

            public
            PipeErrorEvent(PipeContext pc, Exception error) : base(pc) => Error = error;
        }

        protected class ReadStartEvent : PipeContextEvent
        {
            /// <summary>
            /// Left null at construction and filled lazily in ProcessReadStart. It is kept on the
            /// event so requeuing the same event reuses the buffer.
            /// </summary>
            public byte[] Buffer;

            public 
            ReadStartEvent(PipeContext pc) : base(pc) { }
        }

        protected class ReadCompleteEvent : PipeContextEvent
        {
            /// <summary>
            /// Carried along so the completion can find the filled buffer and requeue the same
            /// start event for the next chunk.
            /// </summary>
            public readonly ReadStartEvent Start;
            public readonly IAsyncResult AR;
            /// <summary>
            /// Set from EndRead inside ProcessReadComplete. Zero means the client closed its end.
            /// </summary>
            public int Bytes;

            public
            ReadCompleteEvent(ReadStartEvent start, IAsyncResult ar) : base(start.PC)
            { Start = start; AR = ar; }
        }

        protected class WriteStartEvent : PipeContextEvent
        {
            public 
            WriteStartEvent(PipeContext pc) : base(pc) { }
        }

        protected class WriteCompleteEvent : PipeContextEvent
        {
            public readonly IAsyncResult AR;

            public
            WriteCompleteEvent(PipeContext pc, IAsyncResult ar) : base(pc) => AR = ar;
        }

        // Event Handlers

        // Pipe Management.

        private void
        ProcessStart(StartEvent e)
        {
            // Start has an effect only from Initial, so repeated calls are ignored.
            if (State is Initial)
            {
                SetState(new Running());
            }
        }

        private void
        ProcessPipeInitiate(PipeInitiateEvent e)
        {
            // Listening happens only while Running. After Final, the PipeInitiateEvent queued by
            // ProcessPipeConnected falls through to ReportUnhandledEvent.
            if (State is Running)
            {
                try
                {
                    var sps = CreatePipe();
                    // The callback runs on an I/O thread and only queues an event, so connection
                    // handling happens in the event handler.
                    sps.BeginWaitForConnection(ar => QueueEvent(new PipeConnectedEvent(ar)), sps);

                    Trace("M4093-09: MI provider waiting on " + PipeName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " ...");
                    _waitingpipe = sps;
                }
                catch (Exception x)
                {
                    // If creating or starting the pipe fails, a base ErrorEvent is queued and no
                    // new listen is attempted.
                    QueueEvent(new ErrorEvent(x));
                }
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        private void
        ProcessPipeConnected(PipeConnectedEvent e)
        {
            NamedPipeServerStream sps = null;

            try
            {
                // When no pipe is waiting, there is nothing to finish and only a new listen is
                // queued.
                if (_waitingpipe != null)
                {
                    sps = _waitingpipe;
                    _waitingpipe = null;

                    // Completes the wait and throws if the connection failed. The finally block
                    // then disposes the pipe.
                    sps.EndWaitForConnection(e.AR);

                    var pc = new PipeContext(sps);
                    _pipes.Add(pc.Pipe, pc);

                    QueueEvent(new ReadStartEvent(pc));
                    // Clearing sps hands ownership to the context, so the finally block does not
                    // dispose a live connection.
                    sps = null;
                }

                // Each connection uses up one server instance, so a fresh instance is opened for
                // the next client (CreatePipe allows up to 10).
                QueueEvent(new PipeInitiateEvent());
            }
            catch (ObjectDisposedException)
            {
                // Thrown once _waitingpipe was disposed on entering Final. Returning without a new
                // PipeInitiateEvent stops the accept loop.
                return;
            }
            catch (Exception x)
            {
                // Any other failure is logged and listening resumes with a new instance.
                Warning("W4093-06: MIF pipe server error [" + x.GetType().Name + "]: " + x.Message, x);
                QueueEvent(new PipeInitiateEvent());
            }
            finally
            {
                sps?.Dispose();
            }
        }
        
        // Reading  [ReadStartEvent asks for a read (start) operation, ReadCompleteEvent completes the asynchronous transaction].

        private void
        ProcessReadStart(ReadStartEvent e)
        {
            var pc = e.PC;

            try
            {
                e.Buffer = e.Buffer ?? AllocateBuffer();
                // Reads up to the buffer length. On completion, a ReadCompleteEvent is posted that
                // carries this start event.
                pc.Pipe.BeginRead(e.Buffer, 0, e.Buffer.Length, ar => QueueEvent(new ReadCompleteEvent(e, ar)), null);
            }
            catch (Exception x)
            {
                QueueEvent(new PipeErrorEvent(pc, x));
            }
        }

        /// <summary>Handles <see cref="ReadCompleteEvent"/> instances by capturing the read content</summary>
        /// <param name="e">The <see cref="ReadCompleteEvent"/> to be processed.</param>

        private void
        ProcessReadComplete(ReadCompleteEvent e)
        {
            var pc = e.PC;
            var pipe = pc.Pipe;

            try
            {
                // EndRead returns 0 when the client has closed its end of the pipe.
                e.Bytes = pipe.EndRead(e.AR);

                // Zero bytes, or a state other than Running, ends the connection through
                // ContextClose.
                if ((0 < e.Bytes) && (State is Running))
                {
                    // Requests may span several reads. For example, a 10,000-byte frame needs at
                    // least three 4096-byte reads, and each chunk is appended to Input.
                    pc.Input.Write(e.Start.Buffer, 0, e.Bytes);

                    // If the frame is still partial, the same start event is requeued, reusing its
                    // buffer. No new read is started while a transaction is being handled, so one
                    // connection serves one request at a time.
                    if (IsReadMessageComplete(pc))
                    {
                        TransactBegin(pc);
                    }
                    else
                    {
                        QueueEvent(e.Start);
                    }
                }
                else
                {
                    ContextClose(pc);
                }
            }
            catch (Exception x)
            {
                // Exceptions from EndRead, from appending, or from TransactBegin (such as an
                // unsupported message) all end up in ProcessPipeError.
                QueueEvent(new PipeErrorEvent(pc, x));
            }
        }

        // Writing [WriteStartEvent asks for a write (start) operation, and WriteCompleteEvent completes the asynchronous transaction].

        private void
        ProcessWriteStart(WriteStartEvent e)
        {
            var pc = e.PC;
            var pipe = pc.Pipe;

            try
            {
                // ToArray copies the whole serialized response so it can go out in a single
                // BeginWrite.
                var buffer = pc.Output.ToArray();
                pipe.BeginWrite(buffer, 0, buffer.Length, ar => QueueEvent(new WriteCompleteEvent(pc, ar)), null);
            }
            catch (Exception x)
            {
                QueueEvent(new PipeErrorEvent(pc, x));
            }
        }

        private void
        ProcessWriteComplete(WriteCompleteEvent e)
        {
            var pc = e.PC;
            var pipe = pc.Pipe;

            try
            {
                pipe.EndWrite(e.AR);

                // Both streams must be emptied before the next read. Otherwise the next request
                // would be appended after the previous frame.
                pc.TransactionCompleted();
                // A fresh ReadStartEvent has a null Buffer, so a new 4096-byte buffer is allocated
                // for the next request.
                QueueEvent(new ReadStartEvent(pc));
            }
            catch (Exception x)
            {
                QueueEvent(new PipeErrorEvent(pc, x));
            }
        }

        // Transaction Handling

        private void
        ProcessPipeError(PipeErrorEvent e)
        {
            var pc = e.PC;

            // The error is logged, and closing the pipe ends this connection; no further read is
            // queued for it.
            Warning("W4095-08: MI provider pipe error:\n" + e.Error.ToSummaryString(), e.Error);
            pc.Pipe.Close();
        }

        private void
        ProcessDispose(DisposeEvent e)
        {
            // Final is entered only once. OnStateChanged then disposes the waiting pipe.
            if (!(State is StatefulObject.Final))
            {
                SetState(new StatefulObject.Final());
            }
        }

        private void
        ProcessQuery(MISourceBase.QueryEvent e)
        {
            // Tracks whether the query call returned. If it threw, the event is completed here;
            // otherwise CompleteQuery completes it.
            bool queued = false;
            Exception queryingException = null;

            try
            {
                Trace(ShowIO, "M4109-02: MI ====> query:", e.Parameters.ToDebugString());
                // The continuation runs whether the task succeeded or faulted.
                MIManager.Instance.Query(e.Parameters).ContinueWith(t => CompleteQuery(t, e));

                queued = true;
            }
            catch(Exception x)
            {
                // A synchronous failure becomes a result that carries the exception, so the caller
                // still receives a Result.
                e.Result = CreateResult(null).WithException(x);
                Trace(ShowIO, "W4109-92: MI <##### result:", e.Result.ToDebugString());
            }

            if (!queued)
            {
                // queryingException is still null here, so the event completes with the error
                // result set in the catch block.
                e.Complete(queryingException);
            }
        }

        private void
        CompleteQuery(Task<MIResult> t, MISourceBase.QueryEvent e)
        {
            // A faulted task exposes its AggregateException here. In that case t.Result is not
            // read.
            var x = t.Exception;

            if (x != null)
            {
                // The failure is wrapped in a result object rather than completing the event with
                // an exception.
                e.Result = CreateResult(null).WithException(x);
                Trace(ShowIO, "W4109-02: MI <##### result:", e.Result.ToDebugString());
            }
            else
            {
                e.Result = t.Result;
                Trace(ShowIO, "M4109-02: MI <==== result:", e.Result.ToDebugString());
            }

            Trace("M5177-19: @CompleteQuery [" + e + "] ...");
            // The event is always completed with null; any error travels inside e.Result.
            e.Complete(null);
        }

        /// <summary>Creates a new <see cref="NamedPipeServerStream"/> instance.</summary>
        /// <returns>Returns the new <see cref="NamedPipeServerStream"/> instance.</returns>
        private NamedPipeServerStream
        CreatePipe() => new NamedPipeServerStream(
                    PipeName,
                    PipeDirection.InOut,
                    10,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous,
                    0,
                    0
                );

        /// <summary>Creates a <see cref="PipeSecurity"/> instance that allows for full secondary user control over the <see cref="NamedPipeServerStream"/>
        /// instance provided.</summary>
        /// <returns>Returns the new <see cref="PipeSecurity"/> instance.</returns>
        private PipeSecurity
        CreatePipeSecurity()
        {
            // Identifies the built-in Authenticated Users group.
            var si = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);

            var ps = new PipeSecurity();

            // Grants data read and write, creating new pipe instances, attribute access and
            // permission reading. Ownership and permission changes are not granted.
            ps.AddAccessRule(new PipeAccessRule(
                si,
                PipeAccessRights.ReadData | PipeAccessRights.WriteData
                | PipeAccessRights.CreateNewInstance
                | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes
                | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes
                | PipeAccessRights.ReadPermissions,
                AccessControlType.Allow
            ));

            return ps;
        }

        /// <summary>Determines whether or not the <see cref="PipeContext.Input"/> buffer contains a "complete" message.</summary>
        /// <param name="pc">The <see cref="PipeContext"/> containing the buffer to assess.</param>
        /// <returns>Returns <see langword="true"/> if a complete message has been read.</returns>
        private bool
        IsReadMessageComplete(PipeContext pc) => Serializer.IsFrameComplete(pc.Input);

        /// <summary>Closes the pipe and removes the <see cref="PipeContext"/> from the context table.</summary>
        /// <param name="pc">The <see cref="PipeContext"/> to close.</param>
        private void
        ContextClose(PipeContext pc)
        {
            // Disconnect runs before the context is disposed, and the table entry is removed using
            // pc.Pipe before that pipe is disposed.
            pc.Pipe.Disconnect();
            _pipes.Remove(pc.Pipe);
            pc.Dispose();
        }

        /// <summary>Invoked to process a completion of the <see cref="PipeContext.Input"/> buffer such that the pipe transaction (command and result)
        /// can be processed.</summary>
        /// <param name="pc">The <see cref="PipeContext"/> that is to be processed.</param>
        private void
        TransactBegin(PipeContext pc)
        {
            object request = null;
            object response = null;

            // Decodes the whole frame accumulated in Input into a request object.
            request = Serializer.DeserializeFrame(pc.Input);

            if (request is MIStatus mis)
            {
                // Lengths are padded to six digits in traces; for example, 312 bytes prints as
                // 000312.
                TraceIO("M4096-12: ----> STATUS  " + pc.Input.Length.ToString("D6"), mis.ToDebugString());
                // Status requests are answered synchronously, so the response is written straight
                // away below.
                response = Status(mis);
            }
            else if (request is MIQuery miq)
            {
                TraceIO("M4096-11: ----> QUERY  " + pc.Input.Length.ToString("D6"), miq.ToDebugString());
                // Query requests answer later. TransactComplete writes the result, and response
                // stays null, so the block below is skipped.
                Query(miq).ContinueWith(t => TransactComplete(pc, t));
            }
            else
            {
                // An unknown request type propagates to ProcessReadComplete, which turns it into a
                // PipeErrorEvent.
                throw new NotSupportedException("E4094-05: MI provider message [" + request + "] was not supported.");
            }

            if (response != null)
            {
                // Output was emptied by the last TransactionCompleted, so it holds only this
                // frame.
                Serializer.SerializeFrame(response, pc.Output);
                TraceIO("M4096-12: <---- STATUS  " + pc.Output.Length.ToString("D6"), response.ToDebugString());
                QueueEvent(new WriteStartEvent(pc));
            }
        }

        /// <summary>Posts a result in response to a <see cref="Task"/> that started asynchronously.</summary>
        /// <param name="pc">The <see cref="PipeContext"/> that is managing the result transmission.</param>
        /// <param name="t">The <see cref="Task"/> that has completed and that represents the transaction being completed.</param>
        private void
        TransactComplete(PipeContext pc, Task<MIResult> t)
        {
            MIResult result;
            var x = t.Exception;

            if (x != null)
            {
                // A faulted query is sent back as a result that carries the exception rather than
                // as a pipe error.
                result = CreateResult(null).WithException(x);
            }
            else
            {
                result = t.Result;
            }

            if (result != null)
            {
                QueuePipeWrite(pc, result);
            }
            else
            {
                // With no result, nothing is written and no further read is queued for this
                // connection.
                Warning("E4861-02: @TransactComplete: missing result.");
            }
        }

        /// <summary>Queues the given result and <see cref="WriteStartEvent"/> instances to begin a pipe transaction.</summary>
        /// <param name="pc">The <see cref="PipeContext"/> that is managing the result transmission.</param>
        /// <param name="result">The result to be transmitted.</param>
        private void
        QueuePipeWrite(PipeContext pc, MIResult result)
        {
            // The frame is serialized into Output, and ProcessWriteStart then sends the whole
            // buffer.
            Serializer.SerializeFrame(result, pc.Output);
            TraceIO("M4096-11: <---- RESULT " + pc.Output.Length.ToString("D6"), result.ToDebugString());

            QueueEvent(new WriteStartEvent(pc));
        }

        // Support Classes

        /// <summary>Represents a pipe context, containing all information required to process a pipe in a thread-safe manner.</summary>
        protected class PipeContext : IDisposable
        {
            /// <summary>
            /// Owned by the context and disposed along with it.
            /// </summary>
            public NamedPipeServerStream Pipe { get; }
            /// <summary>
            /// Accumulates the raw request bytes until the serializer reports a complete frame.
            /// </summary>
            public MemoryStream Input { get; }
            /// <summary>
            /// Holds the serialized response until it is written.
            /// </summary>
            public MemoryStream Output { get; }

            public
            PipeContext(NamedPipeServerStream pipe)
            {
                // A context cannot exist without a pipe, because every handler dereferences Pipe.
                Pipe = pipe ?? throw new ArgumentNullException(nameof(pipe));
                Input = new MemoryStream();
                Output = new MemoryStream();
            }

            public void
            Dispose()
            {
                // Disposes the pipe and both buffers together.
                Pipe.Dispose();
                Input.Dispose();
                Output.Dispose();
                GC.SuppressFinalize(this);
            }

            /// <summary>Resets the state of the <see cref="PipeContext"/> pipe streams to zero length so that a new
            /// command and result can be processed.</summary>
            public void
            TransactionCompleted()
            {
                // Truncating to zero also moves the stream position back to 0, so the next write
                // starts at the beginning of the buffer.
                Input.SetLength(0);
                Output.SetLength(0);
            }
        }
    }
}
