/*
 * Runs a server-side WebSocket connection as a Stream whose reads, writes, flushes, frame waits
 * and closes become events handled by the StatefulStream state machine. On first use the handlers
 * move the state from Initial to Running, and later through Closing to Final. Incoming bytes
 * arrive through a single outstanding 4096-byte socket read into the read frame buffer. Control
 * frames are answered or consumed there, while data frames wait for a pending read or frame
 * waiter. Writes accumulate in the write frame buffer and go out as one Text or Binary frame on
 * flush.
 */
using Common;
using Common.Stateful;
using Communication.Client.WebSocket;
using Communication.Diagnostics;
using Communication.Server.HTTP.Abstract;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Communication.Server.HTTP.WebSockets
{
    using TaskIO = System.Threading.Tasks.Task<System.Int32>;

    public class WebSocketProtocol : StatefulStream
    {
        /// <summary>
        /// Raised on entering Closing, before the ClosedEvent that ends in Final.
        /// </summary>
        public event EventHandler Closed;

        public override Boolean CanRead => true;
        public override Boolean CanSeek => false;
        public override Boolean CanWrite => true;

        protected IRawSocketContext Context { get; }

        public Int32 ID => Context.ID;

        public override Int64 Length => throw new NotSupportedException();

        public override Int64 Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        /// <summary>
        /// Delay passed to Context.SetTimeout for the ping timer. The timer is rescheduled after
        /// each ping sent, pong received and ping answered.
        /// </summary>
        protected Double PingInterval = 9;

        /// <summary>
        /// Holds frame waiters parked until a data frame completes; ReadFrameComplete requeues them
        /// as events.
        /// </summary>
        private readonly WaitableEventQueue<FrameWaitEvent> _framewaiters;

        /// <summary>
        /// _pread is the one client read in progress, and a second, different read fails the
        /// E4484-08 check. _lowread is true while a socket read is outstanding, so ReadSocketStart
        /// never starts two.
        /// </summary>
        private ClientReadEvent _pread;
        private Boolean _lowread;

        /// <summary>
        /// BR assembles incoming frames and serves their payload; BW gathers outgoing bytes until a
        /// flush frames them.
        /// </summary>
        private WebSocketReadFrameBuffer BR { get; }
        private WebSocketWriteFrameBuffer BW { get; }

        /// <summary>
        /// Chooses Binary over Text as the opcode for frames built on flush.
        /// </summary>
        public Boolean IsBinary { get; set; }

        public WebSocketProtocol(IRawSocketContext context)
        {
            Context = context;
            BR = new WebSocketReadFrameBuffer();
            BW = new WebSocketWriteFrameBuffer(false);
            _framewaiters = new WaitableEventQueue<FrameWaitEvent>();

            AddHandler<FrameWaitEvent>(ProcessFrameWait);
            AddHandler<ClientReadEvent>(ProcessRead);
            AddHandler<SocketReadComplete>(ProcessSocketRead);
            AddHandler<SocketCloseEvent>(ProcessSocketClose);
            AddHandler<WriteEvent>(ProcessWrite);
            AddHandler<FlushEvent>(ProcessFlush);
            AddHandler<CloseEvent>(ProcessClose);
            AddHandler<TimeoutEvent>(ProcessTimeout);
            AddHandler<ClosedEvent>(ProcessClosed);
            AddHandler<ErrorEvent>(ProcessError);
        }

        #region trace and check

        protected Boolean Verbose => ClassTrace.IsTraceEnabled(typeof(WebSocketProtocolVerboseTraceFlag));

        protected Boolean ShowLowIO => ClassTrace.IsTraceEnabled(typeof(WebSocketProtocolLowIOTraceFlag));

        protected Boolean ShowIO => ClassTrace.IsTraceEnabled(typeof(WebSocketProtocolIOTraceFlag));

        protected override Boolean ShowEvents => base.ShowEvents || ClassTrace.IsTraceEnabled(typeof(WebSocketProtocolEventsTraceFlag));

        protected override Boolean ShowState => base.ShowState || ClassTrace.IsTraceEnabled(typeof(WebSocketProtocolStateTraceFlag));

        public override String ToString() => GetType().Name + "(" + Context.ID.ToString() + ")";

        /// <summary>
        /// A failed check throws. The handlers' catch blocks turn this into an error completion of
        /// the current event, or into an ErrorEvent when it is reached from a socket read.
        /// </summary>
        private void Check(Boolean condition, String message = null)
        {
            if (!condition)
            {
                throw new ApplicationException(message ?? "E4484-14: WS socket protocol CHECK.");
            }
        }

        private void Trace(String message, params Object[] data) => Trace(Verbose, message, data);

        /// <summary>
        /// Calls to this method are compiled only into DEBUG builds, together with the evaluation
        /// of their arguments.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private void TraceLowIO(String message, params Object[] data) => Trace(ShowLowIO, message, data);

        private void Trace(Boolean condition, String message, params Object[] data)
        {
            if (condition)
            {
                Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }

        private void Warning(Boolean condition, String message, params Object[] data)
        {
            if (condition)
            {
                Log.CreateWarning().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }

        #endregion
        #region Task Management

        private class Running : StateBase { }

        private class CloseInitiate : StateBase { }

        private class Closing : StateBase { }

        #endregion

        /// <summary>
        /// Completes with the header of the next complete data frame, or of the current frame if
        /// its payload has not been fully read.
        /// </summary>
        public Task<WebSocketFrameInfo> WaitForFrame()
        {
            var e = QueueEvent(new FrameWaitEvent());
            return e.Task;
        }

        public void Close(Int32 code, String message)
        {
            // The payload is the code as two big-endian bytes followed by the UTF-8 reason. Code
            // 1000 with "bye" gives 03 E8 62 79 65.
            if (120 < message.Length)
            {
                message = message.Substring(0, 120);
            }

            using (var ms = new MemoryStream())
            {
                ms.WriteByte((Byte)(code >> 8));
                ms.WriteByte((Byte)(code & 0xff));
                Byte[] buffer = message.ToUTF8();
                ms.Write(buffer);

                var payload = ms.ToArray();
                // CloseIf does nothing once Closing or Final has been reached.
                CloseIf(false, payload);
            }
        }

        #region IO bindings

        private class ClientReadEvent : ReadEvent
        {
            /// <summary>
            /// Tracks progress in the client buffer, because one read can be filled from several
            /// frames.
            /// </summary>
            public Int32 CurrentOffset;
            public Int32 Remaining;

            public ClientReadEvent(Byte[] buffer, Int32 offset, Int32 count) : base(buffer, offset, count, true)
            {
                CurrentOffset = offset;
                Remaining = count;
            }
        }

        private class SocketReadComplete : EventBase
        {
            public Byte[] Buffer;
            public Int32 Length;

            public SocketReadComplete(Byte[] buffer, Int32 result)
            {
                Buffer = buffer;
                Length = result;
            }
        }

        private class SocketCloseEvent : EventBase { }

        #endregion

        #region Frame Data

        private class FrameWaitEvent : WaitableEventTask<WebSocketFrameInfo>
        {
            public override string ToString() => GetType().Name;
        }

        private class CloseEvent : EventBase
        {
            public Boolean WasReceived { get; }
            public Byte[] Payload { get; }

            public CloseEvent(Boolean wasreceived = false, Byte[] payload = null)
            {
                WasReceived = wasreceived;
                Payload = payload;
            }

            public override string ToString() => GetType().Name;
        }

        private class TimeoutEvent : EventBase { }

        protected class ErrorEvent : EventBase
        {
            public readonly Exception Error;

            public ErrorEvent(Exception ex)
            {
                Error = ex;
            }

            public override String ToString() => base.ToString() + "(" + Error.GetType().Name + ")";
        }

        private class ClosedEvent : EventBase { }

        /// <summary>
        /// Blocks until the flush event completes. That happens either at once when nothing is
        /// buffered, or once the socket write task ends.
        /// </summary>
        public override void Flush()
        {
            var e = new FlushEvent();
            e = QueueEvent(e);
            e.WaitAndValidate();
        }

        public override Task FlushAsync(System.Threading.CancellationToken cancellationToken)
        {
            // Bridges the event's completion to a task, so a framing or socket write error faults
            // the returned task.
            var cps = new TaskCompletionSource<Int32>();

            var e = new FlushEvent();
            e.OnComplete += (sender, args) =>
            {
                if (e.Error != null)
                {
                    cps.SetException(e.Error);
                }
                else
                {
                    cps.SetResult(0);
                }
            };
            e = QueueEvent(e);

            return cps.Task;
        }

        public override Int64 Seek(Int64 offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(Int64 value) => throw new NotSupportedException();

        public override void Close()
        {
            this.CloseIf(false, null);
        }

        /// <summary>
        /// Blocks until the read event completes; the result counts the bytes copied, possibly
        /// across several frames up to the final one.
        /// </summary>
        public override Int32 Read(Byte[] buffer, Int32 offset, Int32 count)
        {
            var e = new ClientReadEvent(buffer, offset, count);
            e = QueueEvent(e);

            return e.WaitAndValidate().Result;
        }

        public override IAsyncResult BeginRead(Byte[] buffer, Int32 offset, Int32 count, AsyncCallback callback, Object state)
        {
            var e = new ClientReadEvent(buffer, offset, count);
            e.AsyncState = state;
            // The callback receives the event itself, which is also the IAsyncResult that EndRead
            // expects.
            e.OnComplete += (sender, args) =>
            {
                callback(e);
            };
            e = QueueEvent(e);
            return e;
        }

        public override Int32 EndRead(IAsyncResult ar)
        {
            // EndRead does not wait and throws E4908-01 if the read is still open, so it must be
            // called after the callback has run, as ReadAsync's FromAsync does.
            var result = 0;

            if (ar is ClientReadEvent res)
            {
                if (res.IsCompleted)
                {
                    result = res.Result;
                }
                else
                {
                    throw new InvalidOperationException("E4908-01: operation incomplete.");
                }
            }
            else
            {
                throw new ArgumentException();
            }

            return result;
        }

        public override Task<Int32> ReadAsync(Byte[] buffer, Int32 offset, Int32 count, System.Threading.CancellationToken cat) => TaskIO.Factory.FromAsync(BeginRead, EndRead, buffer, offset, count, null);

        /// <summary>
        /// Write only appends to BW; nothing reaches the socket until Flush.
        /// </summary>
        public override void Write(Byte[] buffer, Int32 offset, Int32 count)
        {
            QueueEvent(new WriteEvent(buffer, offset, count, true)).WaitAndValidate();
        }

        public override IAsyncResult BeginWrite(Byte[] buffer, Int32 offset, Int32 count, AsyncCallback callback, Object state)
        {
            var e = new WriteEvent(buffer, offset, count, true);
            e.AsyncState = state;
            e.OnComplete += (sender, args) =>
            {
                callback(e);
            };
            e = QueueEvent(e);
            return e;
        }

        public override void EndWrite(IAsyncResult ar)
        {
            if (ar is WriteEvent res)
            {
                res.WaitAndValidate();
            }
            else
            {
                throw new ArgumentException();
            }
        }

        public override Task WriteAsync(Byte[] buffer, Int32 offset, Int32 count, System.Threading.CancellationToken cancellationToken) => Task.Factory.FromAsync(BeginWrite, EndWrite, buffer, offset, count, null);

        #endregion
        #region State Management

        override protected void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);

            // Entering Running starts the ping timer. Entering Closing raises Closed and queues a
            // ClosedEvent, which ProcessClosed turns into Final.
            if (snew is Running)
            {
                SchedulePingTimer();
            }
            else if (snew is Closing)
            {
                Closed?.Invoke(this, null);
                QueueEvent(new ClosedEvent());
            }
        }

        override protected void OnExitState(StateBase sold)
        {
            base.OnExitState(sold);

            // Leaving Running stops the ping timer so no TimeoutEvent fires in later states;
            // OnEnterFinal clears it again.
            if (sold is Running)
            {
                Context.ClearTimeout(this);
            }
        }

        private void SchedulePingTimer()
        {
            // The timeout only queues a TimeoutEvent, so the ping runs as an event handler rather
            // than in the timer callback. The session is extended each time the timer is
            // scheduled.
            Context.SetTimeout(this, PingInterval, () => QueueEvent(new TimeoutEvent()));
            Context.ExtendSession();
        }

        protected override void OnEnterFinal()
        {
            Context.ClearTimeout(this);
            base.OnEnterFinal();
        }

        #endregion
        #region Event Handlers

        private void ProcessRead(ClientReadEvent e)
        {
            var foundavailable = false;
            Exception error = null;

            try
            {
                EnsureRunning();
                // The same event may come back when TrySatisfyRead requeues it, and the check lets
                // that through.
                Check(_pread == null || _pread == e, "E4484-08: read operation already pending.");
                _pread = e;

                // If a complete frame is buffered, bytes are copied now. Otherwise a socket read
                // starts, and ReadFrameComplete satisfies the read once a frame arrives.
                if (BR.IsFrameComplete)
                {
                    foundavailable = TrySatisfyRead();
                }
                else
                {
                    ReadSocketStart();
                    foundavailable = true;
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }

            // TrySatisfyRead returns true on every path, so this runs only when something threw.
            // The event then completes with that error on the deferred worker instead of inside
            // the handler.
            if (!foundavailable)
            {
                DeferredCompletionWorker.Instance.QueueWork(() => e.Complete(error));
            }
        }

        /// <summary>
        /// A disposed socket is treated as a close. Any other failure is logged and raised as an
        /// ErrorEvent, which closes the stream.
        /// </summary>
        private void ProcessSocketRead(SocketReadComplete e)
        {
            try
            {
                ReadSocketComplete(e);
            }
            catch (ObjectDisposedException)
            {
                QueueEvent(new ClosedEvent());
            }
            catch (Exception ex)
            {
                Warning(true, "W4486-13: web-socket reading error: " + ex.Message, ex);
                QueueEvent(new ErrorEvent(ex));
            }
        }

        private void ProcessWrite(WriteEvent e)
        {
            Exception error = null;

            try
            {
                EnsureRunning();
                // No frame is built here; the bytes wait in BW for ProcessFlush.
                BW.Write(e.Buffer, e.Offset, e.Count);
            }
            catch (Exception ex)
            {
                error = ex;
            }

            e.Complete(error);
        }

        private void ProcessFlush(FlushEvent e)
        {
            var processing = false;
            Exception error = null;

            try
            {
                // An empty buffer completes the flush at once without sending a frame. Otherwise
                // the event goes to WriteSocket, which completes it when the write task ends.
                if (0 < BW.Length)
                {
                    var opcode = IsBinary ? WebSocketCode.Binary : WebSocketCode.Text;
                    var data = BW.PrepareToSend(opcode);

                    Trace(ShowIO, "M4559-02: <==== " + opcode + " (" + data.Count + ") ...");
                    processing = WriteSocket(data, e);
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }

            // processing is false when nothing was sent, framing threw, or no socket was
            // available.
            if (!processing)
            {
                e.Complete(error);
            }
        }

        private void ProcessFrameWait(FrameWaitEvent e)
        {
            var result = false;
            Exception error = null;

            try
            {
                EnsureRunning();

                // A frame whose payload was fully read is dropped first, so the waiter gets the
                // next frame instead of the consumed one.
                if (BR.IsFrameComplete && BR.IsAtEof)
                {
                    BR.ClearFrame();
                }

                if (BR.IsFrameComplete)
                {
                    var info = new WebSocketFrameInfo();
                    info.IsFrameAvailable = true;
                    info.Code = BR.CurrentFrame.Code;
                    info.PayloadLength = BR.CurrentFrame.PayloadLength;
                    e.Result = info;
                }
                else
                {
                    ReadSocketStart();
                    // If Enqueue succeeds, the waiter stays open until ReadFrameComplete requeues
                    // it; otherwise it completes below.
                    result = _framewaiters.Enqueue(e);
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }

            if (!result)
            {
                e.Complete(error);
            }
        }

        private void ProcessTimeout(TimeoutEvent e)
        {
            // A timeout that arrives after leaving Running is reported instead of pinging.
            if (State is Running)
            {
                SendPing();
                SchedulePingTimer();
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        private void ProcessClose(CloseEvent e)
        {
            // A close before any I/O goes straight to Final. From Running it goes through Closing,
            // and a repeated close while Closing is ignored.
            if (State is Initial)
            {
                SetState(new Final());
            }
            else if (State is Running)
            {
                SetState(new Closing());
            }
            else if (State is Closing)
            {
                /* nop */
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        private void ProcessSocketClose(SocketCloseEvent e)
        {
            // End of stream on the socket while Running skips Closing, so Closed is not raised on
            // this path.
            if (State is Running)
            {
                SetState(new Final());
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        private void ProcessClosed(ClosedEvent e)
        {
            if (State is Closing)
            {
                SetState(new Final());
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        /// <summary>
        /// Any error closes the stream through the same guarded path as a client Close.
        /// </summary>
        private void ProcessError(ErrorEvent e) => Close();

        #endregion
        #region Implementation

        /// <summary>
        /// Because the method is async void, no exception can reach the caller, so each one is
        /// caught here and turned into an ErrorEvent.
        /// </summary>
        private async void ReadSocketStart()
        {
            try
            {
                // The _lowread flag keeps at most one socket read outstanding; ReadSocketComplete
                // clears it.
                if (!WasDisposed && !_lowread)
                {
                    _lowread = true;
                    var buffer = new Byte[4096];
                    var result = await Context.Socket.ReadAsync(buffer, 0, buffer.Length);
                    // The result is queued rather than handled here, so buffer processing runs as
                    // an event handler.
                    QueueEvent(new SocketReadComplete(buffer, result));
                }
            }
            catch (ObjectDisposedException e)
            {
                /* let it go */
                if (!WasDisposed && Context.IsConnected)
                {
                    QueueEvent(new ErrorEvent(e));
                }
            }
            catch (Exception e)
            {
                QueueEvent(new ErrorEvent(e));
            }
        }

        private void ReadSocketComplete(SocketReadComplete e)
        {
            _lowread = false;

            /* check for socket closed */
            var forceexit = (e.Length <= 0);

            // A result of zero or less marks end of stream. The close is queued only when the
            // buffered bytes do not already form a complete frame.
            BR.Write(e.Buffer, 0, e.Length);

            if (BR.IsFrameComplete)
            {
                ReadFrameComplete();
            }
            else if (!forceexit)
            {
                ReadSocketStart();
            }
            else
            {
                Trace(Verbose, "M4554-05: WS socket connection closed.");
                QueueEvent(new SocketCloseEvent());
            }
        }

        private void ReadFrameComplete()
        {
            var cont = true;
            var header = BR.CurrentFrame;
            var code = header.Code;

            Trace(ShowIO, "M4559-01: ====> " + code + " (" + header.PayloadLength + ") ...");

            // Data frames stay in BR for the pending read and the frame waiters, and they stop the
            // read loop here. Control frames are consumed and cleared, and reading resumes.
            switch (code)
            {
                case WebSocketCode.Text:
                case WebSocketCode.Binary:
                    {
                        if (_pread != null)
                        {
                            TrySatisfyRead();
                        }

                        // Requeuing turns each parked waiter back into an event, so
                        // ProcessFrameWait runs again and now finds the complete frame.
                        _framewaiters.Requeue(u => QueueEvent(u));
                        cont = false;

                        break;
                    }
                case WebSocketCode.Pong:
                    {
                        // The pong payload is discarded; receiving a pong only restarts the ping
                        // timer.
                        BR.ReadContent();
                        SchedulePingTimer();
                        break;
                    }
                case WebSocketCode.Ping:
                    {
                        var payload = BR.ReadContent();
                        ReceivePing(payload);
                        break;
                    }
                case WebSocketCode.Close:
                    {
                        var payload = BR.ReadContent();
                        // A received close starts the close path; CloseIf ignores it if closing
                        // has already begun.
                        CloseIf(true, payload);
                        break;
                    }
                default:
                    {
                        Warning(true, "W4555-01: web-socket code " + code + " was ignored.");
                        break;
                    }
            }

            if (cont)
            {
                BR.ClearFrame();
                ReadSocketStart();
            }
        }

        private Boolean TrySatisfyRead()
        {
            var e = _pread;
            Boolean islast;
            Boolean exitloop = false;

            Check(e != null);
            Check(BR.IsFrameComplete);

            islast = BR.CurrentFrame.IsFinal;

            // Copies as much of the frame's remaining payload as fits. The read finishes on the
            // final frame or when the client buffer is full. Example: a 100-byte buffer and a
            // non-final 40-byte frame leave Remaining at 60, so the read continues into the next
            // frame.
            if (!BR.IsAtEof)
            {
                var result = BR.Read(e.Buffer, e.CurrentOffset, e.Remaining);
                Check(0 < result);
                Check(result <= e.Remaining);
                e.CurrentOffset += result;
                e.Remaining -= result;
                e.Result += result;
                exitloop = islast || e.Remaining == 0;
            }
            else if (islast)
            {
                // A final frame with nothing left to read ends the read with the bytes gathered so
                // far.
                exitloop = true;
            }

            if (exitloop)
            {
                // Completion runs on a separate task, so the client's continuation does not run
                // inside the event handler.
                _pread = null;
                Task.Factory.StartNew(() => e.Complete(null));
                /* control returns to client while socket receiver restarts */
            }
            else if (BR.Position <= BR.Length)
            {
                /* we have more content in this frame, but didn't need all */
                if (BR.IsAtEof)
                {
                    // A fully read non-final frame is cleared, so the requeued read finds no
                    // complete frame and starts a socket read for the next one.
                    BR.ClearFrame();
                }
                // Requeuing the same event lets ProcessRead pick it up again, and its _pread check
                // accepts it.
                QueueEvent(e);
            }
            else
            {
                /* otherwise, reading next frame from the socket */
                ReadSocketStart();
            }

            // Always true, because completion is either scheduled or the read stays pending.
            return true;
        }

        private void ReceivePing(Byte[] content)
        {
            // A pong frame built by hand: 0x8A is FIN plus opcode 10, with an unmasked length byte
            // giving the content length, prepended to the echoed content.
            var command = new Byte[] { 0x8A, (Byte)content.Length };
            var message = command.Concat(content);
            WriteSocket(new ArraySegment<byte>(message), null);

            // Answering a ping counts as activity, so the ping timer restarts.
            SchedulePingTimer();
        }

        private void SendPing()
        {
            // Ping frame: 0x89 is FIN plus opcode 9, followed by a zero, unmasked payload length.
            var command = new Byte[] { 0x89, 0 };
            WriteSocket(new ArraySegment<byte>(command), null);
        }

        private void EnsureRunning()
        {
            // Must run inside event processing. The first read, write or frame wait moves Initial
            // to Running, which starts the ping timer.
            Check(IsProcessing);

            if (State is Initial)
            {
                SetState(new Running());
            }
        }

        /// <summary>
        /// Returns true when the write task has started, after which WriteComplete completes e.
        /// Ping and pong writes pass no event, so their failures become ErrorEvents.
        /// </summary>
        private Boolean WriteSocket(ArraySegment<Byte> tosend, WaitableEvent e)
        {
            var queued = false;
            var s = Context.Socket;

            if (s != null)
            {
                s.WriteAsync(tosend.Array, tosend.Offset, tosend.Count).ContinueWith(t => WriteComplete(t, e));
                queued = true;
            }
            else
            {
                // With no socket, the caller still has to complete its own event, and the queued
                // error closes the stream.
                QueueEvent(new ErrorEvent(new ApplicationException("W4554-18: socket unavailable.")));
            }

            return queued;
        }

        private Boolean WriteComplete(Task t, WaitableEvent e)
        {
            if (e != null)
            {
                e.Complete(t.Exception);
            }
            else if (t.Exception != null)
            {
                QueueEvent(new ErrorEvent(t.Exception));
            }

            return t.Exception != null;
        }

        private void CloseIf(Boolean wasreceived, Byte[] payload)
        {
            // Requests after Closing or Final are dropped, and ProcessClose ignores extra ones
            // that are still in flight while Closing.
            if (!(State is Final) &&
                !(State is Closing))
            {
                QueueEvent(new CloseEvent(wasreceived, payload));
            }
        }

        #endregion
    }
}
