/*
 * CubeNotificationListener reads notification messages from a client WebSocket and is driven by
 * queued state-machine events. Start queues a StartEvent that moves the object from Initial to
 * Running and begins one asynchronous receive. Each finished receive queues a ReceiveEvent,
 * ErrorEvent or CloseEvent, and handling a ReceiveEvent queues the next StartEvent, so reads run
 * one after another. Indications are raised as AnchorAttachment events. Errors, close frames and
 * cancelled reads move the object to Final, which raises Closed. Dispose cancels the pending read
 * and disposes the socket.
 */
namespace DRATAVEL.Network
{
    using System;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;
    using global::Common;
    using Common.Stateful;
    using Communication;
    using Communication.Client.WebSocket;
    using DRATAVEL.Data;
    using DRATAVEL.Factory;
    using DRATAVEL.Serialization;
    using global::Serialization.S4450;

    internal class CubeNotificationListener : StatefulObject, INotificationListener
    {
        private class Connecting : StateBase
        {
        }

        private class Running : StateBase
        {
        }

        private ClientWebSocket Socket { get; }

        /// <summary>
        /// Keeps a second read from starting while one is pending. The continuation clears it
        /// before it queues the next event.
        /// </summary>
        private bool _isreceiving = false;

        private class StartEvent : EventBase
        {
        }

        private class ErrorEvent : EventBase
        {
            public Exception Error { get; }

            public ErrorEvent(Exception error)
            {
                // The error is pruned when the event is created, so the handler logs the reduced
                // exception.
                this.Error = error.PruneToSignificant();
            }
        }

        private class ReceiveEvent : EventBase
        {
            public object Response { get; }

            public ReceiveEvent(object response)
            {
                Response = response;
            }
        }

        private class CloseEvent : EventBase
        {
        }

        public event CubeNotificationEventHandler AnchorAttachment;

        public event EventHandler Closed;

        private CancellationTokenSource Cancel { get; }

        private ICUBEBinarySerializer Serializer => DRATAVELFactory.GetSerializer();

        public CubeNotificationListener(ClientWebSocket socket)
        {
            this.Socket = socket ?? throw new ArgumentNullException(nameof(socket));
            // Its token is passed to every ReceiveAsync so that Dispose can end a pending read.
            this.Cancel = new CancellationTokenSource();
            
            // Each event type is routed to its own handler when it is dequeued.
            this.AddHandler<StartEvent>(this.ProcessStart);
            this.AddHandler<ReceiveEvent>(this.ProcessReceive);
            this.AddHandler<CloseEvent>(this.ProcessClose);
            this.AddHandler<ErrorEvent>(this.ProcessError);

            this.Trace(Verbose, "M4558-09: ctor [" + this.Socket + "].");
        }

        public override string ToString() => this.GetType().Name + "(" + this.Socket.ID + ")";

        protected override bool ShowEvents => this.Verbose;

        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(CubeNotificationListener));

        public void Start()
        {
            // This may be called more than once; a StartEvent that arrives while a read is pending
            // is ignored.
            this.QueueEvent(new StartEvent());
        }

        protected override void Dispose(bool disposing)
        {
            this.Trace(Verbose, "M4558-11: dispose [" + this.Socket + "].");

            base.Dispose(disposing);
            // Cancellation ends the pending read. ReceiveMessage turns a WebSocketException caused
            // by cancellation into a null result, which leads to a CloseEvent.
            this.Cancel.Cancel();
            this.Socket.Dispose();
        }

        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);

            if (snew is Final)
            {
                // The delegate is copied so the null check and the call see the same handler list.
                // A handler that throws is logged as a warning and does not stop the state change.
                var e = this.Closed;

                if (e != null)
                {
                    try { e(this, null); } catch (Exception x) { this.Warning(true, "W4923-11: CUBE notification listener unexpected:", x); }
                }
            }
        }

        private void ProcessStart(StartEvent e)
        {
            // Only the first start leaves Initial. In Final, neither branch runs, so a late
            // StartEvent does nothing.
            if (this.State is Initial)
            {
                this.SetState(new Running());
            }

            if (this.State is Running && !_isreceiving)
            {
                _isreceiving = true;

                this.ReceiveMessage().ContinueWith((t) =>
                {
                    _isreceiving = false;

                    // A faulted read gives an exception here. A null result means a close frame or
                    // a cancelled read, and both end in CloseEvent.
                    var x = t.Exception;

                    if (x != null)
                    {
                        this.QueueEvent(new ErrorEvent(x));
                    }
                    else if (t.Result != null)
                    {
                        this.QueueEvent(new ReceiveEvent(t.Result));
                    }
                    else
                    {
                        this.Warning(true, "W4555-05: empty message, close!");
                        this.QueueEvent(new CloseEvent());
                    }
                });
            }
        }

        private void ProcessReceive(ReceiveEvent e)
        {
            this.Trace(false, "M4922-03: receive [" + e.Response + "] ...", e.ToDebugString());

            // Control messages are accepted and dropped.
            if (e.Response is NotificationControl)
            {
            }
            else if (e.Response is NotificationIndication ni)
            {
                this.ReceiveIndication(ni);
            }
            else
            {
                this.Warning(true, "M4552-10: response [" + e.Response + "] was not used:", e.Response.ToDebugString());
            }

            // The next read is queued after every message, whatever its type.
            this.QueueEvent(new StartEvent());
        }

        private void ProcessClose(CloseEvent e)
        {
            if (!(this.State is Final))
            {
                this.SetState(new Final());
            }
        }

        private void ProcessError(ErrorEvent e)
        {
            if (ShouldWarnOnError(e.Error))
            {
                this.Warning(true, "M4552-13: CUBE client notification error [" + e.Error.GetType().Name + "] in state [" + this.State + "]:", e.Error);
            }

            // Any error ends the listener. Final is entered only once, so Closed is raised at most
            // once by errors and closes.
            if (!(this.State is Final))
            {
                this.SetState(new Final());
            }
        }

        /// <summary>
        /// Reads fragments 4096 bytes at a time until EndOfMessage. A 10000-byte message takes
        /// three receives of 4096, 4096 and 1808 bytes before it is deserialized.
        /// </summary>
        private async Task<object> ReceiveMessage()
        {
            object result = null;

            bool wasclosed = false;

            byte[] buffer = new Byte[4096];

            MemoryStream content = new MemoryStream();

            try
            {
                while (true)
                {
                    var recv = await Socket.ReceiveAsync(new ArraySegment<byte>(buffer), Cancel.Token);

                    switch (recv.MessageType)
                    {
                        case WebSocketMessageType.Binary:
                        case WebSocketMessageType.Text:
                            content.Write(buffer, 0, recv.Count);
                            break;
                        case WebSocketMessageType.Close:
                            // A close frame ends the read with a null result, and any content
                            // already read is discarded.
                            wasclosed = true;
                            break;
                    }

                    if (recv.EndOfMessage || wasclosed)
                    {
                        break;
                    }
                }

                if (!wasclosed)
                {
                    content.Position = 0;

                    result = Serializer.DeserializeFromStream<object>(content);
                }
            }
            catch (WebSocketException e) when (e.InnerException is OperationCanceledException)
            {
                // A cancelled read is logged only with verbose tracing and yields null.
                this.Warning((Verbose), "W4553-01: notification read operation cancelled:", e);
                result = null;
            }
            catch (WebSocketException e)
            {
                // Other WebSocket failures fault the task, which the continuation in ProcessStart
                // turns into an ErrorEvent.
                throw e.PreserveStackTrace();
            }
            finally
            {
                content.Dispose();
            }

            return result;
        }

        private void ReceiveIndication(NotificationIndication indication)
        {
            this.AnchorAttachment?.Invoke(this, new CubeNotificationEventArgs(indication));
        }

        private bool ShouldWarnOnError(Exception error)
        {
            // ObjectDisposedException never warns. A graceful WebSocket close warns only with
            // verbose tracing, and every other error always warns.
            return !(error is ObjectDisposedException) && (!(error is WebSocketException wse) || !wse.WasGraceful || (Verbose));
        }
    }

    public class CubeNotificationEventArgs : EventArgs
    {
        public NotificationIndication Indication { get; }

        /// <summary>
        /// Read from the wrapped indication on each access.
        /// </summary>
        public byte[] AnchorKey => this.Indication.AnchorKey;

        public CubeNotificationEventArgs (NotificationIndication indication)
        {
            this.Indication = indication;
        }
    }
}
