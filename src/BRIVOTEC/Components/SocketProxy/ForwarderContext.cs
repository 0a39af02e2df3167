/*
 * Runs one forwarded TCP connection as a chain of queued events. Each step starts one asynchronous
 * socket or relay operation, and its callback only queues the next event, so every handler runs
 * through Dispatch. Once connected, two loops run side by side: socket read, relay write, socket
 * read again; and relay read, socket write, relay read again. The forwarder side starts with
 * RelayConnectStart and the stub side with SocketConnectStart. Each loop ends through Closed, and
 * the context disposes itself when both loops have ended or on SocketError.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;

using BRIVOTEC.Components.SocketProxy.Abstract;
using BRIVOTEC.Components.SocketProxy.Events;
using BRIVOTEC.Components.SocketProxy.Events.Abstract;
using BRIVOTEC.Converters;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Network.Physical;

using Common;
using Common.Stateful;

namespace BRIVOTEC.Components.SocketProxy
{
    /// <summary>
    /// One forwarded connection. Bytes read from the TCP socket are written to the outgoing relay
    /// body, and bytes read from the incoming relay body are written to the socket. On the
    /// forwarder side the socket is the accepted local connection and the relay request is opened
    /// to the service; on the stub side the relay request has arrived and the socket connects to
    /// the destination it names.
    /// </summary>
    internal class ForwarderContext : SocketProxyContext
    {
        /// <summary>
        /// Each read takes at most this many bytes, and the bytes go out as one write before the
        /// next read in that direction starts.
        /// </summary>
        private const int BufferSize = 8192;

        private readonly UserNetworkNode _node;
        private readonly TcpClient _socket;
        private readonly RelayMessage _request;
        private readonly string _destination;
        /// <summary>
        /// There is one buffer per direction, and each is reused. The next read into a buffer is
        /// queued only when the write carrying its bytes completes. _socketbuffer is also the lock
        /// for the ended flags and the disposed flag.
        /// </summary>
        private readonly byte[] _socketbuffer = new byte[BufferSize];
        private readonly byte[] _relaybuffer = new byte[BufferSize];
        /// <summary>
        /// Both relay streams stay null until the relay is set up. SocketError relies on a null
        /// _relayout to tell a stub that has not yet answered its request.
        /// </summary>
        private Stream _relayin;
        private Stream _relayout;
        private bool _socketended;
        private bool _relayended;
        /// <summary>
        /// Dispose sets this once, under the lock, so the closing steps run only once.
        /// </summary>
        private bool _wasdisposed;

        /// <summary>
        /// Forwarder side: the socket is connected, and the relay goes to the node's service with
        /// the destination the stub is to connect to.
        /// </summary>
        public ForwarderContext(ISocketProxyService parent, UserNetworkNode node, TcpClient socket, string destination)
            : base(parent)
        {
            _node = node;
            _socket = socket;
            _destination = destination;
        }

        /// <summary>
        /// Stub side: the relay request has arrived, and the socket is still to be connected.
        /// </summary>
        public ForwarderContext(ISocketProxyService parent, UserNetworkNode node, RelayMessage request)
            : base(parent)
        {
            _node = node;
            _socket = new TcpClient();
            _request = request;
            // This is null when the request carries no setup or no destination. SocketConnectStart
            // then throws, Run turns that into SocketError, and SocketError answers the request
            // with a failure status.
            _destination = request.Setup?.NetworkDestination;
        }

        /// <summary>
        /// Gives the node's text followed by fwd for the forwarder side or stub for the stub side.
        /// </summary>
        public override string ToString() => "SPC(" + _node + ", " + (_request == null ? "fwd" : "stub") + ")";

        /// <summary>
        /// Runs one event on its context; a failing step closes the context.
        /// </summary>
        public static void Dispatch(SocketProxyContextEvent e)
        {
            // Events marked ShouldDefer are handed to DeferredCompletionWorker instead of running
            // on the calling thread.
            if (e.ShouldDefer)
                DeferredCompletionWorker.Instance.QueueWork(() => Run(e));
            else
                Run(e);
        }

        private static void Run(SocketProxyContextEvent e)
        {
            var c = e.Context;
            try
            {
                // Maps each event type to its handler on the event's context. An unknown type
                // throws, and the catch then treats it like any other failure.
                switch (e)
                {
                    case SocketConnectStartEvent x: c.SocketConnectStart(x); break;
                    case SocketConnectCompleteEvent x: c.SocketConnectComplete(x); break;
                    case SocketReadStartEvent x: c.SocketReadStart(x); break;
                    case SocketReadCompleteEvent x: c.SocketReadComplete(x); break;
                    case SocketWriteStartEvent x: c.SocketWriteStart(x); break;
                    case SocketWriteCompleteEvent x: c.SocketWriteComplete(x); break;
                    case SocketErrorEvent x: c.SocketError(x); break;
                    case RelayConnectStartEvent x: c.RelayConnectStart(x); break;
                    case RelayReadStartEvent x: c.RelayReadStart(x); break;
                    case RelayReadCompleteEvent x: c.RelayReadComplete(x); break;
                    case RelayWriteStartEvent x: c.RelayWriteStart(x); break;
                    case RelayWriteCompleteEvent x: c.RelayWriteComplete(x); break;
                    case RelayClosedEvent x: c.RelayClosed(x); break;
                    default: throw new NotSupportedException("E5175-40: socket proxy event [" + e + "] was not supported.");
                }
            }
            catch (Exception ex)
            {
                // A failure inside SocketError itself only disposes the context, so a throwing
                // error handler does not start another round of errors. Any other failure is
                // reported through SocketError, which also disposes.
                if (e is SocketErrorEvent)
                    c.Dispose();
                else
                    c.SocketError(new SocketErrorEvent(c, ex));
            }
        }

        #region Connect

        public override void RelayConnectStart(RelayConnectStartEvent e)
        {
            // The setup carries the destination the stub is to connect to.
            var request = new RelayMessage()
            {
                Setup = new RelaySetupData()
                {
                    NetworkDestination = _destination,
                },
            };
            // The body stream is taken before the message is sent, so socket bytes can already be
            // written to it while the service is still answering.
            _relayout = request.Body;

            Trace(ShowIO, "M5175-41: relay to " + _node.ServiceAddress + " for " + _destination + " ...");
            // RelayConnected runs once the service answers; nothing here waits for it.
            _node.TransactMessage(request).ContinueWith(RelayConnected);

            // Socket reading starts at once. The relay-to-socket loop starts only in
            // RelayConnected, once the incoming body exists.
            QueueEvent(new SocketReadStartEvent(this));
        }

        /// <summary>
        /// The answer is either a relay response, whose body becomes the incoming stream, or a
        /// status message carrying the service's failure. Anything else also counts as an error,
        /// and every error goes to SocketError, which disposes the context.
        /// </summary>
        private void RelayConnected(Task<Message> t)
        {
            if (t.Exception != null)
                QueueEvent(new SocketErrorEvent(this, t.Exception.PruneToSignificant()));
            else if (t.Result is RelayMessage response)
            {
                _relayin = response.Body;
                QueueEvent(new RelayReadStartEvent(this));
            }
            else if (t.Result is ServiceStatusMessage status)
                QueueEvent(new SocketErrorEvent(this, new ApplicationException("E5175-42: socket proxy relay failed (" + status.StatusCode + ").")
                    .ParseSummaryErrorMessage(status.ErrorMessage)));
            else
                QueueEvent(new SocketErrorEvent(this, new ApplicationException("E5175-43: socket proxy relay got [" + t.Result + "].")));
        }

        public override void SocketConnectStart(SocketConnectStartEvent e)
        {
            if (_destination == null)
                throw new ArgumentException("E5175-44: socket proxy destination required.");

            var ep = NetworkAddressConverter.ParseIPEndPoint(_destination, null, true);
            Trace(ShowIO, "M5175-45: connect to " + ep + " ...");
            // The callback only queues SocketConnectComplete, so EndConnect and the steps after it
            // run as a queued event.
            _socket.BeginConnect(ep.Address, ep.Port, ar => QueueEvent(new SocketConnectCompleteEvent(this, ar)), null);
        }

        public override void SocketConnectComplete(SocketConnectCompleteEvent e)
        {
            // EndConnect throws when the connection failed. _relayout is still null at that point,
            // so SocketError answers the relay request with a failure status.
            _socket.EndConnect(e.AR);

            // The stub answers the request only after the socket has connected. The request body
            // becomes the incoming stream and the response body the outgoing one.
            var response = RelayMessage.CreateResponse(_request);
            response.Timestamp = UniqueTimeSource.GetUniqueTime();
            _relayin = _request.Body;
            _relayout = response.Body;
            _node.Adapter.Dispatch(response);

            // Both loops start now, because both streams exist.
            QueueEvent(new SocketReadStartEvent(this));
            QueueEvent(new RelayReadStartEvent(this));
        }

        #endregion

        #region Socket to relay

        public override void SocketReadStart(SocketReadStartEvent e)
        {
            _socket.GetStream().BeginRead(_socketbuffer, 0, _socketbuffer.Length, ar => QueueEvent(new SocketReadCompleteEvent(this, ar)), null);
        }

        public override void SocketReadComplete(SocketReadCompleteEvent e)
        {
            var count = _socket.GetStream().EndRead(e.AR);
            // Zero bytes means the peer closed its sending side. A positive count goes on with the
            // buffer, so 300 bytes read become one relay write of 300 bytes.
            if (0 < count)
            {
                QueueEvent(new RelayWriteStartEvent(this, _socketbuffer, count));
            }
            else
            {
                // The end of the socket input ends the relay body.
                _relayout.Flush();
                // Only this direction has ended; the relay-to-socket loop keeps running until its
                // own end.
                Closed(socket: true);
            }
        }

        public override void RelayWriteStart(RelayWriteStartEvent e)
        {
            // The count travels with the completion event so the trace can report it.
            _relayout.BeginWrite(e.Buffer, 0, e.Count, ar => QueueEvent(new RelayWriteCompleteEvent(this, ar, e.Count)), null);
        }

        public override void RelayWriteComplete(RelayWriteCompleteEvent e)
        {
            _relayout.EndWrite(e.AR);
            Trace(ShowIO, "M5175-46: " + e.Count + " byte(s) ----> relay.");
            // The next read is queued only now, so _socketbuffer is not overwritten while its
            // bytes are still being written.
            QueueEvent(new SocketReadStartEvent(this));
        }

        #endregion

        #region Relay to socket

        public override void RelayReadStart(RelayReadStartEvent e)
        {
            _relayin.BeginRead(_relaybuffer, 0, _relaybuffer.Length, ar => QueueEvent(new RelayReadCompleteEvent(this, ar)), null);
        }

        public override void RelayReadComplete(RelayReadCompleteEvent e)
        {
            // Zero bytes means the other side has finished its body. RelayClosed then shuts down
            // only the sending half of the socket.
            var count = _relayin.EndRead(e.AR);
            if (0 < count)
                QueueEvent(new SocketWriteStartEvent(this, _relaybuffer, count));
            else
                QueueEvent(new RelayClosedEvent(this));
        }

        public override void SocketWriteStart(SocketWriteStartEvent e)
        {
            _socket.GetStream().BeginWrite(e.Buffer, 0, e.Count, ar => QueueEvent(new SocketWriteCompleteEvent(this, ar)), null);
        }

        public override void SocketWriteComplete(SocketWriteCompleteEvent e)
        {
            _socket.GetStream().EndWrite(e.AR);
            // The next relay read is queued only after the socket write has completed, for the
            // same reason as the socket-to-relay loop.
            QueueEvent(new RelayReadStartEvent(this));
        }

        public override void RelayClosed(RelayClosedEvent e)
        {
            // The end of the relay body ends what the socket sends.
            _socket.Client.Shutdown(SocketShutdown.Send);
            Closed(socket: false);
        }

        #endregion

        public override void SocketError(SocketErrorEvent e)
        {
            Warning(!_wasdisposed, "W5175-47: socket proxy connection closed on error: " + e.Error.Message, e.Error);

            // A stub that could not connect answers the relay request with the failure.
            if (_request != null && _relayout == null)
            {
                _node.Adapter.Dispatch(new ServiceStatusMessage()
                {
                    Sender = _request.Recipient,
                    Recipient = _request.Sender,
                    Timestamp = UniqueTimeSource.GetUniqueTime(),
                    RequestTimestamp = _request.Timestamp,
                    StatusCode = ServiceStatusCode.RequestFailed,
                    ErrorMessage = e.Error.ToSummaryString(),
                });
            }
            // Disposing after an error closes both directions at once, whatever Closed has
            // recorded.
            Dispose();
        }

        /// <summary>
        /// Yields only the streams already set up: none before the relay exists, then one or both.
        /// </summary>
        public override IEnumerable<object> GetRelayStreams()
        {
            if (_relayin != null) yield return _relayin;
            if (_relayout != null) yield return _relayout;
        }

        /// <summary>
        /// The connection is closed once both directions have ended.
        /// </summary>
        private void Closed(bool socket)
        {
            bool both;
            // Both flags are set and tested under one lock, so when the two directions end at the
            // same time, only the later call sees both flags set.
            lock (_socketbuffer)
            {
                if (socket) _socketended = true; else _relayended = true;
                both = _socketended && _relayended;
            }
            if (both)
                Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            // The flag is tested and set under the same lock as Closed, so a second call from
            // Closed or SocketError returns at once.
            lock (_socketbuffer)
            {
                if (_wasdisposed)
                    return;
                _wasdisposed = true;
            }

            Trace(ShowIO, "M5175-48: closed.");
            _socket.Close();
            // The outgoing relay body is flushed, not closed, and only while it can still be
            // written.
            if (_relayout is { CanWrite: true })
                _relayout.Flush();
        }
    }
}
