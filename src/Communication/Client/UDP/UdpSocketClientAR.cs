/*
 * Wraps an IPv4 UDP socket behind a Begin/End asynchronous API and routes receives, sends, closes
 * and socket errors through an event machine. Public calls and socket callbacks only queue event
 * objects. The handlers registered in the constructor change the socket state, the three queues
 * and the stored error. Received datagrams wait in a queue until SatisfyReceivers pairs them with
 * waiting receive requests. Sends are queued, and at most one BeginSendTo runs at a time. A socket
 * error stores the exception and queues a close, which closes the socket and hands a closed
 * exception to the waiting receivers.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;

using Common;

namespace Communication.Client.UDP
{
    public class UdpSocketClientAR : IUdpSocketClient, IDisposable
    {
        /// <summary>
        /// Assigned only in the constructor, so once ProcessClose closes it, this instance stays
        /// closed.
        /// </summary>
        private Socket _socket;
        private readonly Machine _machine;
        /// <summary>
        /// The one outstanding BeginReceiveFrom, or null when none is running; receive completions
        /// whose result differs from it are ignored.
        /// </summary>
        private IAsyncResult _socketreceivear;
        /// <summary>
        /// The one outstanding BeginSendTo, or null; a new send starts only while this is null.
        /// </summary>
        private IAsyncResult _socketsendar;
        /// <summary>
        /// Every datagram is received into this 16384-byte buffer; each completion takes its bytes
        /// out with Extract before the next receive is queued.
        /// </summary>
        private readonly byte[] _receivebuffer;
        /// <summary>
        /// Reset to IPAddress.Any port 0 before each receive; EndReceiveFrom fills it with the
        /// sender's address.
        /// </summary>
        private EndPoint _remoteendpoint;
        private readonly WaitableEventQueue<ReceiveEvent> _pendingreceivers;
        /// <summary>
        /// Datagrams received but not yet given to a request. Receiving continues even when no
        /// request is waiting, so this queue can grow.
        /// </summary>
        private readonly Queue<SocketReceiveCompleteEvent> _receivedqueue;
        /// <summary>
        /// Send requests waiting for the outstanding BeginSendTo to finish.
        /// </summary>
        private readonly Queue<SendEvent> _pendingsenders;
        /// <summary>
        /// The first socket error seen before closing, exposed through Error.
        /// </summary>
        private Exception _error;
        /// <summary>
        /// Set once by ProcessClose. After that, socket errors and receive completions are ignored
        /// and the Begin calls throw.
        /// </summary>
        private bool _wasclosed;
        /// <summary>
        /// Set by Bind; a bound socket treats ConnectionReset on receive as a reason to restart
        /// receiving, not to close.
        /// </summary>
        private bool _isserver;

        #region EVENTS ---------------------------------------------------------

        private abstract class UdpSocketClientEvent
        {
            public override string ToString()
            {
                return GetType().Name;
            }
        }

        private abstract class UdpSocketClientWaitableEvent : WaitableEvent
        {
            public override string ToString()
            {
                return GetType().Name;
            }
        }

        private class SocketReceiveStartEvent : UdpSocketClientEvent
        {
            public SocketReceiveStartEvent()
            {
            }
        }

        /// <summary>
        /// Built by the receive callback with only the async result; ProcessSocketReceiveComplete
        /// fills Length, Data and Remote before queueing it for receivers.
        /// </summary>
        private class SocketReceiveCompleteEvent : UdpSocketClientEvent
        {
            public readonly IAsyncResult AR;
            public int Length;
            public byte[] Data;
            public EndPoint Remote;

            public SocketReceiveCompleteEvent(IAsyncResult ar)
            {
                AR = ar;
            }
        }

        private class SocketSendCompleteEvent : UdpSocketClientEvent
        {
            public readonly IAsyncResult AR;
            /// <summary>
            /// The SendEvent that SatisfySenders passed as state to BeginSendTo, recovered from the
            /// async result.
            /// </summary>
            public SendEvent Previous { get { return (SendEvent)AR.AsyncState; } }

            public SocketSendCompleteEvent(IAsyncResult ar)
            {
                AR = ar;
            }
        }

        private class SocketErrorEvent : UdpSocketClientEvent
        {
            public readonly Exception Error;

            public SocketErrorEvent(Exception error)
            {
                Error = error;
            }
        }

        /// <summary>
        /// Returned to callers of BeginReceive as their IAsyncResult. AsyncWaitHandle is null, so
        /// callers learn of completion only through the callback or IsCompleted.
        /// </summary>
        private class ReceiveEvent : UdpSocketClientWaitableEvent, IAsyncResult
        {
            public byte[] Data;
            public IPEndPoint Remote;

            public object AsyncState { get; }
            public WaitHandle AsyncWaitHandle { get { return null; } }
            public bool CompletedSynchronously { get { return false; } }

            public ReceiveEvent(object state)
            {
                AsyncState = state;
            }
        }

        /// <summary>
        /// Returned by BeginSend; Length is set from EndSendTo before the request completes.
        /// </summary>
        private class SendEvent : UdpSocketClientWaitableEvent, IAsyncResult
        {
            public byte[] Data;
            public EndPoint Remote;
            public int Length;

            public object AsyncState { get; }
            public WaitHandle AsyncWaitHandle { get { return null; } }
            public bool CompletedSynchronously { get { return false; } }

            public SendEvent(byte[] data, EndPoint remote, object state)
            {
                Data = data;
                Remote = remote;
                AsyncState = state;
            }
        }

        private class CloseEvent : UdpSocketClientEvent
        {
            public CloseEvent()
            {
            }
        }


        #endregion

        #region ASYNC RESULTS ============================================================

        private abstract class AsyncResult : IAsyncResult
        {
            public bool IsCompleted { get; set; }
            public
                WaitHandle AsyncWaitHandle { get; }
            public object AsyncState { get; }
            public bool CompletedSynchronously { get; set; }
        }

        private class ReceiveAsyncResult : AsyncResult
        {
            public ReceiveAsyncResult()
            {
            }
        }

        private class SendAsyncResult : AsyncResult
        {
            public SendAsyncResult()
            {
            }
        }

        #endregion

        public Socket Client { get { return _socket; } }
        public Exception Error { get { return _error; } }
        public IPEndPoint LocalEndPoint { get { return _socket.LocalEndPoint as IPEndPoint; } }

        public object Owner { get; set; }

        protected E QueueEvent<E>(E e)
        {
            _machine.QueueEvent(e);
            return e;
        }

        protected void AddHandler<E>(Action<E> action)
        {
            _machine.AddHandler(action);
        }

        /// <summary>
        /// Runs the handlers registered in the constructor. It logs each processed event only when
        /// ShowEvents is true, and ShowEvents always returns false.
        /// </summary>
        private class Machine : EventStateMachine<object, object>
        {
            private UdpSocketClientAR Parent { get; }

            public Machine(UdpSocketClientAR parent) : base(null)
            {
                Parent = parent;
            }

            protected override void OnAfterEventProcess(object e)
            {
                base.OnAfterEventProcess(e);
                if (Parent.ShowEvents)
                {
                    Log.Debug("[{0,-40}] ----- [{1}]", Parent, e);
                }
            }
        }

        /// <summary>
        /// Creates the socket and registers one handler per event type; nothing is received until
        /// the first BeginReceive queues a ReceiveEvent.
        /// </summary>
        public UdpSocketClientAR()
        {
            _machine = new Machine(this);
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            _pendingreceivers = new WaitableEventQueue<ReceiveEvent>();
            _receivedqueue = new Queue<SocketReceiveCompleteEvent>();
            _pendingsenders = new Queue<SendEvent>();
            _receivebuffer = new byte[16384];
            AddHandler<SocketReceiveStartEvent>(ProcessSocketReceiveStart);
            AddHandler<SocketReceiveCompleteEvent>(ProcessSocketReceiveComplete);
            AddHandler<SocketSendCompleteEvent>(ProcessSocketSendComplete);
            AddHandler<SocketErrorEvent>(ProcessSocketError);
            AddHandler<ReceiveEvent>(ProcessReceive);
            AddHandler<SendEvent>(ProcessSend);
            AddHandler<CloseEvent>(ProcessClose);
        }

        protected bool ShowEvents { get { return false; } }
        protected bool ShowWarnings { get { return false; } }

        public override string ToString()
        {
            // An Owner of null yields "UDPC()"; this text appears in log lines and in the
            // closed-socket message.
            return "UDPC(" + Owner + ")";
        }

        /// <summary>
        /// First hands already-queued datagrams to waiting requests. It then starts a receive only
        /// if none is outstanding, so repeated start events never stack receives.
        /// </summary>
        private void ProcessSocketReceiveStart(SocketReceiveStartEvent e)
        {
            SatisfyReceivers();
            if (_socketreceivear == null)
            {
                _remoteendpoint = new IPEndPoint(IPAddress.Any, 0);
                try
                {
                    // The callback only queues an event, so all state changes happen in the
                    // handler; a synchronous failure becomes a SocketErrorEvent, which closes the
                    // client.
                    _socketreceivear = _socket.BeginReceiveFrom(_receivebuffer, 0, _receivebuffer.Length, SocketFlags.None, ref _remoteendpoint, ar => QueueEvent(new SocketReceiveCompleteEvent(ar)), null);
                }
                catch (Exception ex)
                {
                    QueueEvent(new SocketErrorEvent(ex));
                }
            }
        }

        private void ProcessSocketReceiveComplete(SocketReceiveCompleteEvent e)
        {
            // Completions that arrive after close, or that belong to a receive other than the
            // current one, are dropped.
            if (!_wasclosed)
            {
                if (e.AR == _socketreceivear)
                {
                    // Cleared before EndReceiveFrom, so a later start event can begin a new
                    // receive whether this one succeeds or fails.
                    _socketreceivear = null;
                    try
                    {
                        e.Length = _socket.EndReceiveFrom(e.AR, ref _remoteendpoint);
                        e.Data = _receivebuffer.Extract(0, e.Length);
                        e.Remote = _remoteendpoint;
                        _receivedqueue.Enqueue(e);
                        // Receiving restarts at once, with or without waiting requests; the start
                        // handler also delivers the datagram just queued.
                        QueueEvent(new SocketReceiveStartEvent());
                    }
                    catch (SocketException ex)
                    {
                        // On a bound socket a ConnectionReset only restarts receiving and leaves
                        // the socket open. Any other error, or any error on a socket that was
                        // never bound, closes the client.
                        if (_isserver)
                        {
                            if (ex.SocketErrorCode == SocketError.ConnectionReset)
                            {
                                QueueEvent(new SocketReceiveStartEvent());
                            }
                            else
                            {
                                QueueEvent(new SocketErrorEvent(ex));
                            }
                        }
                        else
                        {
                            QueueEvent(new SocketErrorEvent(ex));
                        }
                    }
                    catch (Exception ex)
                    {
                        QueueEvent(new SocketErrorEvent(ex));
                    }
                }
            }
        }

        private void ProcessSocketSendComplete(SocketSendCompleteEvent e)
        {
            Exception error = null;
            // Only the current send's completion finishes its SendEvent. On failure the request
            // completes with the exception, and a SocketErrorEvent also closes the client.
            if (e.AR == _socketsendar)
            {
                _socketsendar = null;
                try
                {
                    e.Previous.Length = _socket.EndSendTo(e.AR);
                }
                catch (Exception ex)
                {
                    error = ex;
                    QueueEvent(new SocketErrorEvent(ex));
                }
                e.Previous.Complete(error);
            }
            // Runs even for an unmatched completion and starts the next queued send if none is
            // outstanding.
            SatisfySenders();
        }

        private void ProcessReceive(ReceiveEvent e)
        {
            // Starts receiving only if no receive is outstanding; if a datagram is already queued,
            // this request completes within this handler.
            if (_socketreceivear == null)
            {
                QueueEvent(new SocketReceiveStartEvent());
            }
            _pendingreceivers.Enqueue(e);
            SatisfyReceivers();
        }

        private void ProcessSend(SendEvent e)
        {
            // Queued sends go out one at a time in arrival order.
            _pendingsenders.Enqueue(e);
            SatisfySenders();
        }

        private void ProcessClose(CloseEvent e)
        {
            // The socket is closed only once, but every close event, even one handled after
            // closing, passes the closed exception to the pending-receiver queue's Complete.
            if (!_wasclosed)
            {
                _socket.Close();
                _wasclosed = true;
            }
            _pendingreceivers.Complete(new UdpConnectionClosedException("E3227-12: UDP socket [" + this + "] closed."), null);
        }

        private void ProcessSocketError(SocketErrorEvent e)
        {
            // Keeps only the first error before closing and drops errors after close; the warning
            // is logged only when ShowWarnings is true, and it always returns false.
            if (!_wasclosed)
            {
                if (ShowWarnings)
                {
                    Log.CreateWarning().WithHeader("W3225-13: UDP socket [" + this + "] error [" + e.Error?.GetType().Name + "]" + (e.Error is SocketException se ? " reason [" + se.SocketErrorCode + "]" : null) + ":").WithExceptionData(e.Error).Submit();
                }
                _error = e.Error;
                QueueEvent(new CloseEvent());
            }
        }

        private void SatisfyReceivers()
        {
            // Pairs requests with datagrams until either queue is empty. For example, two waiting
            // requests and three datagrams complete both requests and leave one datagram queued.
            while (0 < _pendingreceivers.Count && 0 < _receivedqueue.Count)
            {
                var request = _pendingreceivers.Dequeue();
                var response = _receivedqueue.Dequeue();
                request.Data = response.Data;
                // The as cast gives null if the sender address is not an IPEndPoint.
                request.Remote = response.Remote as IPEndPoint;
                request.Complete(null);
            }
        }

        private void SatisfySenders()
        {
            // Starts at most one send. The SendEvent travels as the async state so the completion
            // handler can find it.
            if (_socketsendar == null && 0 < _pendingsenders.Count)
            {
                var request = _pendingsenders.Dequeue();
                try
                {
                    _socketsendar = _socket.BeginSendTo(request.Data, 0, request.Data.Length, SocketFlags.None, request.Remote, ar => QueueEvent(new SocketSendCompleteEvent(ar)), request);
                }
                catch (Exception ex)
                {
                    // On a synchronous failure the request completes with the exception, the
                    // client is closed, and _socketsendar stays null.
                    QueueEvent(new SocketErrorEvent(ex));
                    request.Complete(ex);
                }
            }
        }

        public void Dispose()
        {
        }

        public void Connect(IPEndPoint endpoint)
        {
            _socket.Connect(endpoint);
        }

        public void Bind(IPEndPoint endpoint)
        {
            // Sets both socket buffers to 131072 bytes before binding; marking the client as a
            // server changes how receive errors are handled.
            _socket.ReceiveBufferSize = 128 * 1024;
            _socket.SendBufferSize = 128 * 1024;
            _socket.Bind(endpoint);
            _isserver = true;
        }

        public IAsyncResult BeginReceive(Action<IAsyncResult> completion, object state)
        {
            // _wasclosed is set only when the close event is handled, so a call made right after
            // Close can still pass this check.
            CheckState();
            var receiver = new ReceiveEvent(state);
            // The callback receives the request itself, which is the object EndReceive expects.
            receiver.OnComplete += (sender, args) => completion(receiver);
            QueueEvent(receiver);
            return receiver;
        }

        public byte[] EndReceive(IAsyncResult ar, ref IPEndPoint remote)
        {
            // Accepts only a completed ReceiveEvent created by this class. It sets remote and
            // returns the data, or rethrows the error the request completed with.
            if (ar is ReceiveEvent receiver)
            {
                if (receiver.IsCompleted)
                {
                    if (receiver.Error == null)
                    {
                        remote = receiver.Remote;
                        return receiver.Data;
                    }
                    else
                    {
                        throw receiver.Error;
                    }
                }
                else
                {
                    throw new InvalidOperationException("E2335-12: UDP client [EndReceive] request was not complete.");
                }
            }
            else
            {
                throw new ArgumentException("E2335-11: UDP client [EndReceive] argument was not accepted.");
            }
        }

        public IAsyncResult BeginSend(byte[] data, int length, Action<IAsyncResult> completion, object state)
        {
            // Sends to the socket's connected remote end point, the one given to Connect.
            return BeginSend(data, length, _socket.RemoteEndPoint, completion, state);
        }

        public IAsyncResult BeginSend(byte[] data, int length, EndPoint remote, Action<IAsyncResult> completion, object state)
        {
            CheckState();
            // The request keeps the first length bytes of data, and BeginSendTo later sends all of
            // them.
            var sender = new SendEvent(data.Extract(0, length), remote, state);
            sender.OnComplete += (sender_, args) => completion(sender);
            QueueEvent(sender);
            return sender;
        }

        public int EndSend(IAsyncResult ar)
        {
            // Returns the byte count reported by EndSendTo, or rethrows the error the request
            // completed with.
            if (ar is SendEvent sender)
            {
                if (sender.IsCompleted)
                {
                    if (sender.Error == null)
                    {
                        return sender.Length;
                    }
                    else
                    {
                        throw sender.Error;
                    }
                }
                else
                {
                    throw new InvalidOperationException("E2335-12: UDP client [EndSend] request was not complete.");
                }
            }
            else
            {
                throw new ArgumentException("E2335-11: UDP client [EndSend] argument was not accepted.");
            }
        }

        public void Close()
        {
            // Only queues the close; the socket closes when the machine handles the event.
            QueueEvent(new CloseEvent());
        }

        private void CheckState()
        {
            if (_wasclosed)
            {
                throw new ObjectDisposedException("E3225-15: UDP socket client was disposed.");
            }
        }
    }
}
