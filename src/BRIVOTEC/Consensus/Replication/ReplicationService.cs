/*
 * Serves the replication protocol for one node. Incoming relay requests are decoded and dispatched
 * by their Action value: 0 is a pull answered from the local store, and 1 is a push that imports
 * the sender's records. Responses and service-status replies are routed back to the observer that
 * registered the matching request. Requests and replies are paired through a timestamp map:
 * RegisterRequest stores the observer under the request's timestamp, CreateReplicationResponse
 * copies that timestamp into RequestTimestamp, and TryGetObserver removes it on arrival. Bodies
 * hold a parameters or result frame followed by records written back-to-back by a shared
 * serializer.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using Serialization.S4450;
using BRIVOTEC.Network;
using MessageKind = BRIVOTEC.Network.MessageKind;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Network.Physical.Serialization;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Consensus.Serialization;
using BRIVOTEC.Diagnostics;
using DRATAVEL.Replication;
using Common;
using Common.Stateful;
using DRATAVEL.Network.Abstract;


namespace BRIVOTEC.Consensus.Replication
{
    internal class ReplicationService : StatefulObject, IReplicationService
    {
        protected IClientCertificateManager CCM { get; }

        protected Func<IDbConnection> ConnectionFactory { get; }
        protected Action<Message> SendResponse { get; }

        /// <summary>
        /// Pending requests keyed by their timestamp, which must be unique because Add throws on a
        /// duplicate key; guarded by locking the dictionary itself.
        /// </summary>
        private readonly Dictionary<DateTime, IReplicationObserver> _requestmap;
        private readonly HashSet<IReplicationObserver> _observers;

        /// <summary>
        /// One serializer instance, built once in the static constructor, is shared by every
        /// service and by the static stream helpers.
        /// </summary>
        internal static IS4450Serializer Serializer { get; }
        internal string Tag { get; set; }

        static ReplicationService()
        {
            Serializer = new CUBE4711ReplicationSerializer();
        }

        public ReplicationService(Func<IDbConnection> factory,
            Action<Message> sendresponse,IClientCertificateManager ccm)
        {
            ConnectionFactory = factory;
            SendResponse = sendresponse;
            CCM = ccm;

            _requestmap = new Dictionary<DateTime, IReplicationObserver>();
            _observers = new HashSet<IReplicationObserver>();
        }

        /// <summary>
        /// Gates the detailed PULL and PUSH traces on the replication trace flag.
        /// </summary>
        protected bool ShowReplication => ClassTrace
            .IsTraceEnabled(typeof(ConsensusNodeReplicationTraceFlag));

        /// <summary>
        /// Appends the tag in parentheses only when one is set.
        /// </summary>
        public override string ToString() =>
            base.ToString() + (Tag == null ? "" : "(" + Tag + ")");

        private void Check(bool condition, string message = null)
        {
            if (!condition)
            {
                throw new ApplicationException(message ??
                    $"E4755-13: CUBE replication CHECK assertion failed.");
            }
        }

        public static RelayMessage CreateReplicationRequest(
            NetworkAddress local, NetworkAddress remote) =>
            new RelayMessage()
            {
                Type = new MessageType(MessageKind.ReplicationMessage),
                Recipient = remote,
                Sender = local,
            };

        /// <summary>
        /// Swaps sender and recipient and carries the request's timestamp in RequestTimestamp,
        /// which is the key ReceiveReplicationResponse uses to find the waiting observer.
        /// </summary>
        public static RelayMessage CreateReplicationResponse(RelayMessage request) =>
            new RelayMessage()
            {
                Recipient = request.Sender,
                Sender = request.Recipient,
                Type = new MessageType(MessageKind.ReplicationMessage),
                RequestTimestamp = request.Timestamp,
            };

        public void RegisterRequest(Message message,
            IReplicationObserver observer)
        {
            // A message without a timestamp gets one from UniqueTimeSource before it is used as
            // the map key; a timestamp the caller already set is kept as is.
            message.Timestamp = (default(DateTime) == message.Timestamp) ?
                UniqueTimeSource.GetUniqueTime() : message.Timestamp;

            Check(message.IsRequest);
            lock (_requestmap)
            {
                _requestmap.Add(message.Timestamp, observer);
            }
        }

        /// <summary>
        /// Returns the messages to send back. Unhandled kinds return an empty array, and any
        /// exception is logged together with the message and then rethrown.
        /// </summary>
        public IEnumerable<Message> ReceiveMessage(Message message)
        {
            try
            {
                if (message is RelayMessage relay)
                {
                    if (message.IsRequest)
                    {
                        return ReceiveReplicationRequest(relay);
                    }

                    return ReceiveReplicationResponse(relay);
                }
                
                // Only service-status responses are routed; a service-status request falls through
                // to the unhandled warning.
                if (message is ServiceStatusMessage servicestatus &&
                    servicestatus.IsResponse)
                {
                    return ReceiveServiceStatus(servicestatus);
                }
                
                if (message is TransmissionStatusMessage transmitstatus)
                {
                    Warning(true,
                        $"W4768-02: CUBE replication transmission error from {message.Sender.ToPrintableString()}.",
                        transmitstatus.ToDebugString());
                }
                else
                {
                    Warning(true,
                        $"W4768-02: CUBE replication message [{message}] was not handled.");
                }
                return new Message[0];
            }
            catch (Exception e)
            {
                Common.Log.CreateWarning()
                    .WithHeader($"W4756-02: CUBE replication MESSAGE processing error: {e.Message}")
                    .WithExceptionData(e)
                    .WithFormattedData(message)
                    .Submit();
                throw;
            }
        }

        private IReplicationObserver TryGetObserver(DateTime timestamp)
        {
            IReplicationObserver observer;

            // A request gets one response or status, so its entry ends here.
            lock (_requestmap)
            {
                _requestmap.Remove(timestamp, out observer);
            }

            return observer;
        }

        public IEnumerable<Message> ReceiveReplicationRequest(RelayMessage request)
        {
            Check(request.IsRequest);
            Check(request.Body.CanRead);

            // The parameters frame is read here; for a push, ReceivePushRequest then copies
            // whatever remains of the same body as records.
            var p = ReplicationFrameSerializer.DeserializeParameters(request.Body);

            switch (p.Action)
            {
                case 0:
                    return ReceivePullRequest(request, p);

                // A push returns no messages at once; its response goes out later through
                // SendResponse, after the asynchronous import finishes.
                case 1:
                    ReceivePushRequest(request, p);
                    return Enumerable.Empty<Message>();

                default:
                    throw new NotSupportedException(
                    $"E4755-08: CUBE replication action {p.Action} was not supported.");
            }
        }

        public IEnumerable<Message> ReceiveReplicationResponse(RelayMessage relay)
        {
            // An unknown or already consumed timestamp yields null, so a duplicate or late
            // response only produces a warning.
            var observer = TryGetObserver(relay.RequestTimestamp);

            if (null != observer)
            {
                return observer.ReceiveResponse(relay);
            }

            Warning(true,
                $"W4768-06: CUBE replication response [{relay}] was not used.");
            return new Message[0];
        }

        private IEnumerable<Message> ReceiveServiceStatus(ServiceStatusMessage servicestatus)
        {
            var observer = TryGetObserver(servicestatus.RequestTimestamp);

            if (null != observer)
            {
                observer.ReceiveServiceStatus(servicestatus);
            }

            return new Message[0];
        }

        /// <summary>
        /// Each call builds a new writer over the connection factory, with the certificate manager
        /// attached as its cache.
        /// </summary>
        public IReplicationWriter GetReplicationWriter()
        {
            return new CUBE4456ReplicationWriter(ConnectionFactory)
            {
                CertificateCache = CCM
            };
        }

        // create a new service everytime to avoid
        // synchronization issues within database
        public IReplicationReader GetReplicationReader()
        {
            return new CUBE4456ReplicationReader(ConnectionFactory);
        }

        public void RegisterObserver(IReplicationObserver observer)
        {
            lock (_observers)
            {
                _observers.Add(observer);
            }
        }

        public void UnRegisterObserver(IReplicationObserver observer)
        {
            lock (_observers)
            {
                // Removing an observer that was never registered does nothing; the trace fires
                // only when the last registered observer leaves.
                if (_observers.Remove(observer))
                {
                    if (0 == _observers.Count)
                    {
                        Trace(true, "M4756-11: CUBE replication observers gone.");
                    }
                }
            }
        }

        /// <summary>
        /// Async void, so callers cannot observe the outcome; any failure is only logged, and in
        /// that case no response reaches the sender.
        /// </summary>
        private async void ReceivePushRequest(RelayMessage request, ConsensusReplicationParameters cp)
        {
            try
            {
                Trace(ShowReplication,
                    $"M4757-08: CUBE replication PUSH key {cp.ConsensusKey.To7String()} ====> ({request.Sender}, {cp.NumberOfRecords})",
                    cp.ToDebugString());

                ReplicationWriteParameters p;

                using (var buffer = new MemoryStream())
                {
                    // The whole remaining body is buffered in memory before decoding, so the
                    // record parser reads a stream that ends exactly after the last record.
                    await request.Body.CopyToAsync(buffer);
                    buffer.Position = 0;
                    p = DeserializeFromStream(buffer);
                }

                Trace(false, LogSeverity.highlight,
                    $"W4757-09: CUBE replication PUSH import {p.Records.Count} record(s) ...",
                    p.ToDebugString());

                GetReplicationWriter().Write(p);

                var response = CreateReplicationResponse(request);

                var cr = new ConsensusReplicationResult
                {
                    ConsensusKey = cp.ConsensusKey,
                    NumberOfRecords = p.Records.Count
                };

                Trace(ShowReplication,
                    $"M4757-58: CUBE replication PUSH key {cr.ConsensusKey.To7String()} <==== ({request.Sender}, {cr.NumberOfRecords})",
                    cr.ToDebugString(), p.ToDebugString());

                ReplicationFrameSerializer.SerializeResult(cr, response.Body);

                // The result is serialized into the body before the response is handed to
                // SendResponse, and the body is flushed afterwards.
                SendResponse(response);

                await response.Body.FlushAsync();
            }
            catch (Exception e)
            {
                Warning(true, $"W5205-22: @ReceivePushRequest failed: {e.Message}", e);
            }
        }

        /// <summary>
        /// As an iterator, this method runs only when the caller enumerates it; no read happens at
        /// call time.
        /// </summary>
        private IEnumerable<Message> ReceivePullRequest(RelayMessage request, ConsensusReplicationParameters cp)
        {
            // A pull returns at most 10 records per request, taken from the caller's RTSAfter to
            // RTSBefore window and starting from its RID.
            var readparams = new ReplicationReadParameters()
            {
                MaxCount = 10,
                EntityKind = ReplicationEntityKind.Anchor,
                EntityKey = cp.ConsensusKey,
                RTSBefore = cp.RTSBefore,
                RTSAfter = cp.RTSAfter,
                RID = cp.RID
            };

            Trace(ShowReplication,
                $"M4756-08: CUBE replication PULL key {cp.ConsensusKey.To7String()} ====> [{cp.RID}] receive request ...",
                readparams.ToDebugString());

            var rr = GetReplicationReader().ReplicationRead(readparams);
            var response = CreateReplicationResponse(request);

            var cr = new ConsensusReplicationResult()
            {
                NumberOfRecords = rr.Records.Count,
                RID = rr.RID
            };

            Trace(ShowReplication,
                $"M4756-08: CUBE replication PULL key {cp.ConsensusKey.To7String()} <==== [{cr.RID}] response with {cr.NumberOfRecords} record(s).",
                cr.ToDebugString());

            // The response header is yielded first. SendResponseBody runs only when the consumer
            // asks for the next element, and it then fills the body asynchronously.
            yield return response;

            SendResponseBody(response, cr, rr);
        }

        /// <summary>
        /// Writes the result frame and then the records into a buffer and copies it to the body;
        /// errors are logged, not propagated.
        /// </summary>
        private async void SendResponseBody(
            RelayMessage response,
            ConsensusReplicationResult cr,
            ReplicationReadResult rr)
        {
            try
            {
                var body = response.Body;

                using (var buffer = new MemoryStream())
                {
                    ReplicationFrameSerializer.SerializeResult(cr, buffer);
                    SerializeToStream(buffer,rr);
                    buffer.Position = 0;
                    await buffer.CopyToAsync(body);
                    await body.FlushAsync();
                }
            }
            catch (Exception e)
            {
                Warning(true, $"W5205-23: @SendResponseBody failed: {e.Message}", e);
            }
        }

        /// <summary>
        /// Records are written with no count or terminator, so the reading side relies on reaching
        /// the end of the stream.
        /// </summary>
        internal static void SerializeToStream(Stream body,ReplicationReadResult rr)
        {
            foreach (var record in rr.Records)
            {
                Serializer.SerializeToStream(body, record);
            }
        }

        internal static ReplicationWriteParameters DeserializeFromStream(Stream body)
        {
            var result = new ReplicationWriteParameters();
            result.Records = new List<ReplicationRecord>();

            // CanRead stays true on an open stream, so the loop actually ends when the
            // deserializer throws EndOfStreamException at the end of the data.
            while (body.CanRead)
            {
                try
                {
                    var record = Serializer.DeserializeFromStream
                        <ReplicationRecord>(body);
                    result.Records.Add(record);
                }
                catch (EndOfStreamException)
                {
                    break;
                }
            }
            return result;
        }
    }
}
