/*
 * Wraps an IPv4 UDP datagram socket in a Begin/End asynchronous API by turning every caller
 * request and every socket completion into a typed event for an event state machine. BeginReceive
 * and BeginSend queue ReceiveEvent and SendEvent objects, which are also the IAsyncResult returned
 * to callers. Handlers pair waiting receivers with buffered datagrams and start sends one at a
 * time. Socket callbacks never touch those queues; they only queue completion or error events. An
 * error queues a CloseEvent, which releases the socket and fails every waiting request, after
 * which CheckState rejects new ones.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using Common;

namespace Communication.Client.UDP
{
    public class UdpSocketClientAsync : IUdpSocketClient, IDisposable
    {
        /// <summary>
        /// Base for internal events that nobody waits on; ToString yields the type name that
        /// Machine writes to the debug log.
        /// </summary>
        private abstract class UdpSocketClientEvent
        {
            public override string ToString()
            {
                return GetType().Name;
            }
        }

        /// <summary>
        /// Base for events a caller waits on; their Complete, Error, IsCompleted and OnComplete
        /// members come from WaitableEvent.
        /// </summary>
        private abstract class UdpSocketClientWaitableEvent : WaitableEvent
        {
            public override string ToString()
            {
                return GetType().Name;
            }
        }

        /// <summary>
        /// Asks the machine to make sure one ReceiveFromAsync is outstanding. It is queued after
        /// each stored datagram, each receive request, and each callback that produced no datagram.
        /// </summary>
        private class SocketReceiveStartEvent : UdpSocketClientEvent
        {
            public SocketReceiveStartEvent()
                :
                base()
            { }
        }

        private class SocketReceiveCompleteEvent : UdpSocketClientEvent
        {
            public readonly SocketAsyncEventArgs Args;

            public byte[] Data;

            public EndPoint Remote;

            public SocketReceiveCompleteEvent(SocketAsyncEventArgs ar)
                :
                base()
            {
                Args = ar;
            }

            /// <summary>
            /// Constructor used by ReceiveCompleted: Data holds the bytes taken out of the shared
            /// receive buffer, and Remote holds a separate IPEndPoint.
            /// </summary>
            public SocketReceiveCompleteEvent(byte[] data, EndPoint remote)
                :
                base()
            {
                Data = data;
                Remote = remote;
            }
        }

        private class SocketSendCompleteEvent : UdpSocketClientEvent
        {
            public readonly IAsyncResult AR;

            /// <summary>
            /// The SendEvent passed as the state argument to BeginSendTo, recovered from the
            /// result's AsyncState.
            /// </summary>
            public SendEvent Previous => (SendEvent)AR.AsyncState;

            public SocketSendCompleteEvent(IAsyncResult ar)
                :
                base()
            {
                AR = ar;
            }
        }

        private class SocketErrorEvent : UdpSocketClientEvent
        {
            public readonly Exception Error;

            public SocketErrorEvent(Exception error)
                :
                base()
            {
                Error = error;
            }
        }

        /// <summary>
        /// Both the machine event and the IAsyncResult handed to the caller. AsyncWaitHandle is
        /// null, so callers learn of completion only through the completion delegate given to
        /// BeginReceive.
        /// </summary>
        private class ReceiveEvent : UdpSocketClientWaitableEvent, IAsyncResult
        {
            public object AsyncState { get; }

            public byte[] Data;

            public IPEndPoint Remote;

            public WaitHandle AsyncWaitHandle => null;

            public bool CompletedSynchronously => false;

            public ReceiveEvent(object state)
                :
                base()
            {
                AsyncState = state;
            }
        }

        /// <summary>
        /// Length is filled from EndSendTo's return value before the event completes, and EndSend
        /// returns it.
        /// </summary>
        private class SendEvent : UdpSocketClientWaitableEvent, IAsyncResult
        {
            public object AsyncState { get; }

            public byte[] Data;

            public EndPoint Remote;

            public int Length;

            public WaitHandle AsyncWaitHandle => null;

            public bool CompletedSynchronously => false;

            public SendEvent(byte[] data, EndPoint remote, object state)
                :
                base()
            {
                Data = data;
                Remote = remote;
                AsyncState = state;
            }
        }

        private class CloseEvent : UdpSocketClientEvent
        { }

        private abstract class AsyncResult : IAsyncResult
        {
            public bool IsCompleted { get; set; }

            public WaitHandle AsyncWaitHandle { get; }

            public object AsyncState { get; }

            public bool CompletedSynchronously { get; set; }

            protected AsyncResult()
            { }
        }

        private class ReceiveAsyncResult : AsyncResult
        { }

        private class SendAsyncResult : AsyncResult
        { }

        /// <summary>
        /// Passes null as the base state and, when ShowEvents is true, logs each event after it has
        /// been processed.
        /// </summary>
        private class Machine : EventStateMachine<object, object>
        {
            private UdpSocketClientAsync Parent { get; }

            public Machine(UdpSocketClientAsync parent)
                :
                base(null)
            {
                Parent = parent;
            }

            protected override void OnAfterEventProcess(Object e)
            {
                base.OnAfterEventProcess(e);

                if (Parent.ShowEvents)
                {
                    Log.Debug("[{0,-40}] ----- [{1}]", Parent, e);
                }
            }
        }

        public Socket Client => _socket;

        public Exception Error => _error;

        public IPEndPoint LocalEndPoint => _socket.LocalEndPoint as IPEndPoint;

        public object Owner { get; set; }

        private Socket _socket;

        private readonly Machine _machine;

        /// <summary>
        /// Result of the single BeginSendTo in flight, or null when the send slot is free;
        /// SatisfySenders starts a send only while it is null.
        /// </summary>
        private IAsyncResult _socketsendar;

        /// <summary>
        /// One 16384-byte buffer, bound to _sargs and reused by every receive, so each datagram
        /// must be extracted before the next receive is posted.
        /// </summary>
        private readonly byte[] _receivebuffer;

        private readonly WaitableEventQueue<ReceiveEvent> _pendingreceivers;

        /// <summary>
        /// Datagrams waiting for a caller; _pendingreceivers holds callers waiting for a datagram.
        /// At most one of the two is non-empty after SatisfyReceivers runs.
        /// </summary>
        private readonly Queue<SocketReceiveCompleteEvent> _receivedqueue;

        private readonly Queue<SendEvent> _pendingsenders;

        private readonly SocketAsyncEventArgs _sargs;

        /// <summary>
        /// Volatile because the receive start handler sets it and the socket completion callback
        /// clears it, possibly on another thread.
        /// </summary>
        private volatile bool _isreceiving;

        private Exception _error;

        /// <summary>
        /// Set once by ProcessClose; it stops new receives from being posted and makes CheckState
        /// throw.
        /// </summary>
        private bool _wasclosed;

        protected E QueueEvent<E>(E e)
        {
            _machine.QueueEvent(e);

            return e;
        }

        protected void AddHandler<E>(Action<E> action)
        {
            _machine.AddHandler(action);
        }

        protected bool IsEventProcessing => _machine.IsProcessing;

        /// <summary>
        /// ReceiveFromAsync needs a RemoteEndPoint on the args, so an Any:0 placeholder is set
        /// before the first receive.
        /// </summary>
        public UdpSocketClientAsync()
        {
            _machine =
                new Machine(this);

            _socket =
                new Socket(
                    AddressFamily.InterNetwork,
                    SocketType.Dgram,
                    ProtocolType.Udp);

            _pendingreceivers =
                new WaitableEventQueue<ReceiveEvent>();

            _receivedqueue =
                new Queue<SocketReceiveCompleteEvent>();

            _pendingsenders =
                new Queue<SendEvent>();

            _receivebuffer =
                new byte[16384];

            _sargs =
                new SocketAsyncEventArgs();

            _sargs.RemoteEndPoint =
                new IPEndPoint(IPAddress.Any, 0);

            _sargs.Completed +=
                ReceiveCompletedCallback;

            _sargs.SetBuffer(
                _receivebuffer,
                0,
                _receivebuffer.Length);

            // Every handler is registered here, one for each event type that QueueEvent is given.
            AddHandler<SocketReceiveStartEvent>(
                ProcessSocketReceiveStart);

            AddHandler<SocketReceiveCompleteEvent>(
                ProcessSocketReceiveComplete);

            AddHandler<SocketSendCompleteEvent>(
                ProcessSocketSendComplete);

            AddHandler<SocketErrorEvent>(
                ProcessSocketError);

            AddHandler<ReceiveEvent>(
                ProcessReceive);

            AddHandler<SendEvent>(
                ProcessSend);

            AddHandler<CloseEvent>(
                ProcessClose);
        }

        protected virtual bool ShowEvents => false;

        protected virtual bool ShowIO => false;

        protected virtual bool ShowWarnings => true;

        public override string ToString()
        {
            return $"UDPC ({Owner})";
        }

        /// <summary>
        /// Hands any buffered datagrams to waiting callers first. It then posts a receive only if
        /// none is outstanding and the client is open. ReceiveFromAsync returns false when it
        /// finishes synchronously; Completed is then not raised, so the result is handled inline
        /// and the loop posts again until a receive is truly pending.
        /// </summary>
        private void ProcessSocketReceiveStart(SocketReceiveStartEvent e)
        {
            SatisfyReceivers();

            if (!_wasclosed &&
                !_isreceiving)
            {
                _isreceiving = true;

                // For example, with two datagrams already waiting, the first two calls may return
                // false and each queues a SocketReceiveCompleteEvent. The third pends and returns
                // true, leaving _isreceiving true until its callback.
                while (!_socket.ReceiveFromAsync(_sargs))
                {
                    ReceiveCompleted(null, _sargs, fromcallback: false);
                }
            }
        }

        /// <summary>
        /// Passes _sargs, which is the only args object wired to this callback.
        /// </summary>
        private void ReceiveCompletedCallback(object sender, SocketAsyncEventArgs a)
        {
            ReceiveCompleted(null, _sargs, fromcallback: true);
        }

        /// <summary>
        /// Turns a finished receive into a SocketReceiveCompleteEvent. Zero bytes transferred, or a
        /// remote that is not an IPEndPoint, yields no event. shouldresubmit is cleared once a
        /// datagram is queued, because ProcessSocketReceiveComplete restarts receiving itself.
        /// </summary>
        private void ReceiveCompleted(
            object sender,
            SocketAsyncEventArgs a,
            bool fromcallback)
        {
            bool shouldresubmit = true;

            if (fromcallback)
            {
                // Only the callback path means no receive is outstanding; the synchronous path is
                // still inside the posting loop, which keeps the flag set.
                _isreceiving = false;
            }

            if (0 < a.BytesTransferred)
            {
                if (a.RemoteEndPoint is IPEndPoint remote)
                {
                    // Copying address and port keeps the stored endpoint separate from the object
                    // held by _sargs, which later receives reuse.
                    IPEndPoint ep = new IPEndPoint(remote.Address, remote.Port);

                    byte[] data = a.Buffer.Extract(a.Offset, a.BytesTransferred);

                    if (ShowIO)
                    {
                        // Logs a short hash and the length rather than the payload.
                        Log.Network(
                            "[{0,-30}] UDP ====> {1} {2,5} bytes {3}",
                            Owner,
                            data.ToSHA256().To7String(),
                            data.Length,
                            ep);
                    }

                    QueueEvent(new SocketReceiveCompleteEvent(data, ep));

                    shouldresubmit = false;
                }
                else
                {
                    Log.Restraint(
                        "R3561-11: UDP socket remote endpoint unspecified, frame dropped.");
                }
            }

            // A datagram handed to the machine already restarts receiving when it is processed;
            // otherwise a callback restarts it here.
            if (shouldresubmit &&
                fromcallback)
            {
                QueueEvent(new SocketReceiveStartEvent());
            }
        }

        /// <summary>
        /// After close, arriving datagrams are discarded and receiving is not restarted.
        /// </summary>
        private void ProcessSocketReceiveComplete(SocketReceiveCompleteEvent e)
        {
            if (!_wasclosed)
            {
                _receivedqueue.Enqueue(e);

                SatisfyReceivers();

                QueueEvent(new SocketReceiveStartEvent());
            }
        }

        /// <summary>
        /// Completions are accepted only for the send currently in the slot. A send that
        /// ProcessClose already failed and cleared is not completed a second time. A failing
        /// EndSendTo fails that send and queues an error, which closes the client.
        /// </summary>
        private void ProcessSocketSendComplete(SocketSendCompleteEvent e)
        {
            Exception r = null;

            if (ReferenceEquals(e.AR, _socketsendar))
            {
                _socketsendar = null;

                try
                {
                    e.Previous.Length =
                        _socket.EndSendTo(e.AR);
                }
                catch (Exception ex)
                {
                    r = ex;

                    QueueEvent(new SocketErrorEvent(ex));
                }

                e.Previous.Complete(r);
            }

            SatisfySenders();
        }

        /// <summary>
        /// The request is queued before matching, so an already buffered datagram completes it
        /// right away; the queued start event posts a receive later if none is outstanding.
        /// </summary>
        private void ProcessReceive(ReceiveEvent e)
        {
            _pendingreceivers.Enqueue(e);

            QueueEvent(new SocketReceiveStartEvent());

            SatisfyReceivers();
        }

        private void ProcessSend(SendEvent e)
        {
            _pendingsenders.Enqueue(e);

            SatisfySenders();
        }

        /// <summary>
        /// Disposes the args, the socket and the machine only on the first close.
        /// </summary>
        private void ProcessClose(CloseEvent e)
        {
            if (!_wasclosed)
            {
                _sargs.Dispose();

                _socket.Close();

                _machine.Dispose();

                _wasclosed = true;
            }

            // Runs on every close, even repeated ones, so receivers and senders queued after the
            // first close are still failed.
            Exception sendclosed =
                new UdpConnectionClosedException(
                    $"E3227-12: UDP socket [{this}] closed.");

            // Clearing the slot makes a late completion of this send fail the ReferenceEquals
            // check in ProcessSocketSendComplete.
            if (_socketsendar?.AsyncState is SendEvent inflight)
            {
                _socketsendar = null;

                inflight.Complete(sendclosed);
            }

            while (0 < _pendingsenders.Count)
            {
                _pendingsenders.Dequeue().Complete(sendclosed);
            }

            _pendingreceivers.Complete(
                new UdpConnectionClosedException(
                    $"E3227-12: UDP socket [{this}] closed."),
                        null);
        }

        /// <summary>
        /// Stores the first error seen while open and closes the client; errors arriving after
        /// close are ignored. The warning header adds SocketErrorCode for socket exceptions.
        /// </summary>
        private void ProcessSocketError(SocketErrorEvent e)
        {
            if (!_wasclosed)
            {
                if (ShowWarnings)
                {
                    Common.Log
                        .CreateWarning()
                        .WithHeader($"W3225-13: UDP socket [{this}] error [{e.Error?.GetType().Name}]{(e.Error is SocketException se ? $" reason [{se.SocketErrorCode}]" : null)}:")
                        .WithExceptionData(e.Error)
                        .Submit();
                }

                _error = e.Error;

                QueueEvent(new CloseEvent());
            }
        }

        /// <summary>
        /// Pairs waiters and datagrams first-in first-out. With three waiting receivers and one
        /// datagram, the first receiver completes and two keep waiting.
        /// </summary>
        private void SatisfyReceivers()
        {
            while (0 < _pendingreceivers.Count &&
                0 < _receivedqueue.Count)
            {
                ReceiveEvent r =
                    _pendingreceivers.Dequeue();

                SocketReceiveCompleteEvent s =
                    _receivedqueue.Dequeue();

                r.Data =
                    s.Data;

                r.Remote =
                    s.Remote as IPEndPoint;

                r.Complete(null);
            }
        }

        /// <summary>
        /// Keeps at most one send in flight: if the slot is busy nothing happens, and the next send
        /// starts from ProcessSocketSendComplete. If BeginSendTo throws, that send fails and an
        /// error event is queued, which leads to close.
        /// </summary>
        private void SatisfySenders()
        {
            if (_socketsendar == null &&
                0 < _pendingsenders.Count)
            {
                SendEvent se =
                    _pendingsenders.Dequeue();

                try
                {
                    if (ShowIO)
                    {
                        Log.Network(
                            "[{0,-30}] UDP <==== {1} {2,5} bytes",
                            Owner,
                            se.Data.ToSHA256().To7String(),
                            se.Data.Length);
                    }

                    Thread.Sleep(0);

                    // The callback only queues an event, so EndSendTo runs in the machine handler.
                    // The SendEvent is passed as state for Previous.
                    _socketsendar = _socket.BeginSendTo(
                        se.Data,
                        0,
                        se.Data.Length,
                        SocketFlags.None,
                        se.Remote,
                        ar => QueueEvent(new SocketSendCompleteEvent(ar)),
                        se);
                }
                catch (Exception e)
                {
                    QueueEvent(new SocketErrorEvent(e));

                    se.Complete(e);
                }
            }
        }

        /// <summary>
        /// Dispose and Close only queue a CloseEvent. Teardown happens when the machine processes
        /// it, and until then CheckState still passes.
        /// </summary>
        public void Dispose()
        {
            QueueEvent(new CloseEvent());
        }

        /// <summary>
        /// Runs directly on the socket, outside the machine. It sets the remote that the BeginSend
        /// overload without an endpoint reads from RemoteEndPoint.
        /// </summary>
        public void Connect(IPEndPoint endpoint)
        {
            if (ShowIO)
            {
                Log.Network("[{0,-30}] UDP connect {1} ...", this, endpoint);
            }

            _socket.Connect(endpoint);
        }

        /// <summary>
        /// Both socket buffers are set to 128 * 1024 = 131072 bytes before binding.
        /// </summary>
        public void Bind(IPEndPoint endpoint)
        {
            _socket.ReceiveBufferSize =
                128 * 1024;

            _socket.SendBufferSize =
                128 * 1024;

            _socket.Bind(endpoint);

            if (ShowIO)
            {
                Log.Network("[{0,-30}] UDP bind {1}", this, endpoint);
            }
        }

        /// <summary>
        /// The completion handler is attached before the event is queued, so a receive completed by
        /// the machine still reaches the caller, who gets the ReceiveEvent as the IAsyncResult.
        /// </summary>
        public IAsyncResult BeginReceive(Action<IAsyncResult> completion, object state)
        {
            CheckState();

            ReceiveEvent e = new ReceiveEvent(state);

            e.OnComplete += (sender, args) => completion.Invoke(e);

            QueueEvent(e);

            return e;
        }

        /// <summary>
        /// On success, sets remote and returns the data. A completed failure rethrows the stored
        /// error, an unfinished request throws InvalidOperationException, and any IAsyncResult not
        /// made by BeginReceive throws ArgumentException.
        /// </summary>
        public byte[] EndReceive(IAsyncResult ar, ref IPEndPoint remote)
        {
            if (ar is ReceiveEvent r)
            {
                if (r.IsCompleted)
                {
                    if (r.Error == null)
                    {
                        remote = r.Remote;

                        return r.Data;
                    }

                    throw r.Error;
                }

                throw new InvalidOperationException("E2335-12: UDP client [EndReceive] request was not complete.");
            }

            throw new ArgumentException("E2335-11: UDP client [EndReceive] argument was not accepted.");
        }

        /// <summary>
        /// Sends to the socket's RemoteEndPoint, so it depends on an earlier Connect.
        /// </summary>
        public IAsyncResult BeginSend(byte[] data, int length, Action<IAsyncResult> completion, object state)
        {
            return BeginSend(data, length, _socket.RemoteEndPoint, completion, state);
        }

        /// <summary>
        /// Only data.Extract(0, length) is queued, so the later send and EndSend's count cover just
        /// those first length bytes.
        /// </summary>
        public IAsyncResult BeginSend(byte[] data, int length, EndPoint remote, Action<IAsyncResult> completion, object state)
        {
            CheckState();

            SendEvent e = new SendEvent(
                data.Extract(0, length),
                remote,
                state);

            e.OnComplete += (sender, args) => completion.Invoke(e);

            QueueEvent(e);

            return e;
        }

        /// <summary>
        /// Returns EndSendTo's byte count on success, and uses the same error checks as EndReceive.
        /// </summary>
        public int EndSend(IAsyncResult ar)
        {
            if (ar is SendEvent e)
            {
                if (e.IsCompleted)
                {
                    if (e.Error == null)
                    {
                        return e.Length;
                    }

                    throw e.Error;
                }

                throw new InvalidOperationException("E2335-12: UDP client [EndSend] request was not complete.");
            }

            throw new ArgumentException("E2335-11: UDP client [EndSend] argument was not accepted.");
        }

        public void Close()
        {
            QueueEvent(new CloseEvent());
        }

        /// <summary>
        /// Checks only _wasclosed, which turns true when the machine processes CloseEvent, not when
        /// Close or Dispose is called.
        /// </summary>
        private void CheckState()
        {
            if (_wasclosed)
            {
                throw new ObjectDisposedException("E3225-15: UDP socket client was disposed.");
            }
        }
    }
}
