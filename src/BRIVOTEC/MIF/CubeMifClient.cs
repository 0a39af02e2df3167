using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Common;
using Common.Stateful;
using BRIVOTEC.Components;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Infrastructure;
using BRIVOTEC.MIF.Abstract;
using BRIVOTEC.MIF.Client;
using BRIVOTEC.MIF.Data;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Exceptions;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Network.Physical.Serialization;
using BRIVOTEC.Security;
using global::MIF;
using global::MIF.Data;
using global::MIF.Converters;
using global::MIF.Data.RecordSets;
using global::MIF.Serialization;

namespace BRIVOTEC.MIF {
    /// <summary>
    /// Implements an MI client over the <c>CUBE/MI</c> protocol.
    /// </summary>
    /// <remarks>
    /// A <see cref="CubeMifClient"/> implements the <see cref="IMISource"/> interface itself, thereby
    /// acting as an MI source to the CUBE infrastructure. It acquires MI sources through the
    /// network service resolver, one for each remote node offering the <c>CUBE/MI</c> service.
    /// Queries are tunneled to the acquired MI nodes through relay messages.
    /// </remarks>
    public class CubeMifClient : UserNetworkNode, ICubeMifClient {

        #region Public

        /// <summary>
        /// Gets the cube management domain id (MID).
        /// </summary>
        public string ManagementDomainID => MIManager.Instance.ManagementDomainID;

        /// <summary>
        /// Gets the <c>CUBE/MI</c> service name, derived from the <see cref="ManagementDomainID"/>.
        /// </summary>
        public string ServiceName => _servicename.Value;

        /// <summary>
        /// Initializes a new CubeMifClient instance.
        /// </summary>
        /// <param name="adapter">Network adapter.</param>
        public CubeMifClient(INetworkAdapter adapter) : base(adapter,null) { 
            // Pending reads are keyed by the request timestamp, so a response is matched by its
            // RequestTimestamp; two requests with the same timestamp would make Add throw.
            _pendingrequests=new Dictionary<DateTime,ReadEvent>();
            _sources=new Dictionary<NetworkAddress,SourceEntry>();
            _startwaiters=new WaitableEventQueue<StartEvent>();
            // Sources are held twice: by service address as seen in lookups, and by host name once
            // a source enables itself; queries are routed only through the host name map.
            _sourcekeys=new Dictionary<string,SourceEntry>();
            // The service name is computed once on first use, so a later change of the management
            // domain ID does not change the name this client looks up.
            _servicename=new Lazy<string>(ValidateServiceName);

            // register events ...
			AddHandler<StartEvent>(ProcessStart);
			AddHandler<QueryEvent>(ProcessQuery);
			AddHandler<ReadEvent>(ProcessRead);
			AddHandler<TickEvent>(ProcessTick);
			AddHandler<SourceStatusEvent>(ProcessSourceStatus);
			AddHandler<LookupCompletedEvent>(ProcessLookupCompleted);

            // add adapter handlers ...
            adapter.Tick += (sender, args) => {
                // Ticks arrive on the adapter's thread and are turned into events so that timeout
                // and lookup handling run in the event loop with the other handlers.
                QueueEvent(new TickEvent());
            };
        }

        /// <summary>
        /// Starts and enables the MI query service.
        /// </summary>
        /// <returns>Task object.</returns>
        public Task Start() {
            // The returned task completes when the client reaches Running, or fails when it
            // reaches Final or cannot start from its current state.
            var queued=QueueEvent(new StartEvent());
            return queued.Task;
        }

        /// <summary>
        /// Populates internal data structures.
        /// </summary>
        /// <returns>Task object.</returns>
        public Task Populate() {
            // No handler is registered for PopulateEvent in the constructor shown, so whether this
            // task ever completes depends on how the base class treats unhandled events.
            var queued=QueueEvent(new PopulateEvent());            
            return queued.Task;
        }

        /// <summary>
        /// Appends an MI query request onto the internal request queue and waits for it to be picked up.
        /// </summary>
        /// <param name="query">MI query object.</param>
        /// <returns>Task object.</returns>
        public async Task<MIResult> Query(MIQuery query) {
            MIResult result;
            try {
                // A query completes either immediately with a local result or later when the
                // tunneled read finishes, times out or fails.
                var queued=QueueEvent(new QueryEvent(query));
                result=await queued.Task;
                Trace(Verbose,"M5177-18: CUBE/MIF query "+query.Path.Select(s => s.Name).ToRootedPath().Quote()+" completed:",result.ToDebugString());
            } catch (Exception x) {
                Trace(Verbose,"W5181-02: CUBE/MIF query "+query.Path.Select(s => s.Name).ToRootedPath().Quote()+" failed:",x);
                // Rethrows the original exception with its stack trace kept so callers see where
                // dispatch or the remote read failed.
                throw x.PreserveStackTrace();
            }
            return result;
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Callback from <see cref="NetworkExecutive"/> when it receives a message.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <returns>True, if the message is consumed, false otherwise.</returns>
        protected override bool OnResponseReceived(Message message) {
            bool consumed=false;

            // attempt to locate the originating request,
            // and wake up the waiting thread ...
            // This callback runs outside the event loop, so the map is taken under its lock.
            ReadEvent h;
            bool pending;
            lock (_pendingrequests) {
                pending=_pendingrequests.Remove(message.RequestTimestamp,out h);
            }
            if (pending) {
                h.Response=message;
                // Completion runs on a separate task because decoding the relay body is
                // asynchronous and must not block the message callback. The entry is removed
                // from the pending map first, so the read is completed only once.
                Task.Factory.StartNew(
                    () => ReadComplete(h)
                );
                consumed=true;
            } else {

                // process service lookup responses ...
                if (message is NetworkStatusMessage nsm
                    && nsm.Contents.OfType<ServiceResolverElement>().Any()
                ) {
                    consumed = ReceiveLookupResponse(nsm);
                } else {
                    Warning(true,"W4063-05: message ["+message+"] was unexpected, no corresponding request found.");
                }
            }

            // Anything not consumed here is offered to the base node so its own request handling
            // still sees it.
            if (!consumed) {
				consumed=base.OnResponseReceived(message);
			}                
            return consumed;
        }

        /// <summary>
        /// Callback to handle state machine enter events.
        /// </summary>
        /// <param name="snew">New state object.</param>
        /// <remarks>
        /// Subclasses can override this method to handle state changes. They
        /// must invoke this method on the base object after processing the event, to allow
        /// the base object to handle it.
        /// Subclasses should not explicitly invoke this 
        /// method. It will be called 
        /// automatically after a call to <see cref="SetState(StateBase)"/>.
        /// </remarks>
        protected override void OnEnterState(StateBase snew) {
            base.OnEnterState(snew);

            // perform actions related to the new state ...
            if (snew is Connecting) {
                // Each entry into Connecting, at start or after all sources vanish, triggers a
                // fresh service lookup.
                SendLookupRequest();
            } else if (snew is Running) {
                OnEnterRunning();
                // Releases every Start caller waiting since Connecting was entered.
                _startwaiters.Complete(null,null);
            } else if (snew is Final) {
                // Start callers still waiting when the client shuts down are failed rather than
                // left hanging.
                _startwaiters.Complete(new ObjectDisposedException(GetType().Name),null);
            }
        }

        #endregion

        #region Internals

        // on entering running state:
        private void OnEnterRunning() {
            // The client registers itself as one MI source under the management domain ID;
            // registration happens on every entry into Running.
            MIManager.Instance.Register(this,new MISourceParameters(){ Key=ManagementDomainID });
        }

        // sends a query to lookup the CUBE MIF service:
        private void SendLookupRequest() {
            // The second argument is passed as 1 to the lookup request; its meaning is defined by
            // CreateServiceLookupRequest.
            var message=CreateServiceLookupRequest(ServiceName,1);
            SendRequest(message,null);
        }

        // receives a response to the lookup request:
        private bool ReceiveLookupResponse(NetworkStatusMessage nes) {
            var elements=nes.Contents.OfType<ServiceResolverElement>();
            foreach (var sre in elements) {
                var endpoints=sre.Endpoints??Enumerable.Empty<ServiceEndpointDescriptor>();
                foreach (var sep in endpoints) {
                    // Each endpoint becomes its own event so source entries are only created or
                    // changed inside the event loop.
                    QueueEvent(new SourceStatusEvent(sep));
                }
            }
            // Queued after all endpoint events, so the state decision below sees every source from
            // this response.
            QueueEvent(new LookupCompletedEvent());
            return true;
        }

        // processes a start event:
        private void ProcessStart(StartEvent e) {
            bool queued=false;
            Exception error=null;
            try {

                // change state if necessary:
                if (State is Initial) {
                    // Start from Initial first moves to Connecting, which sends the lookup;
                    // repeated calls while Connecting just wait as well.
                    SetState(new Connecting());
                }
                if (State is Connecting) {
                    // The event stays incomplete until Running or Final is entered; any other
                    // state fails the call.
                    queued=_startwaiters.Enqueue(e);
                } else {
                    throw new InvalidOperationException("E4852-12: cannot start in state ["+State+"].");
                }
            } catch (Exception x) {
                error=x;
            } finally {
                // Only a waiter not handed to the queue is completed here, with the error or null,
                // so each start event completes exactly once.
                if (!queued) {
                    e.Complete(error);
                }
            }
        }

        // processes query requests:
        private void ProcessQuery(QueryEvent e) {
            bool dispatched=false;
            Exception error=null;
            try {
                dispatched=QueryDispatch(e);
            } catch (Exception x) {
                Warning(true,"W5180-10: CUBE/MI query dispatch error ["+x.GetType().Name+"]:",x);
                error=x;
            } finally {
                // Local results and dispatch failures complete here; tunneled queries are
                // completed later by ReadComplete through the read's trigger.
                if (!dispatched) {
                    e.Complete(error);
                }
            }
        }

        // processes read requests:
        private void ProcessRead(ReadEvent e) {
            e.Request=CreateRequest(e);
            // The request must be in the pending map before it is sent, otherwise a fast response
            // finds no match.
            lock (_pendingrequests) {
                _pendingrequests.Add(e.Request.Timestamp,e);
            }
            SendRequest(e.Request,null);
        }

        // processes tick events:
        private void ProcessTick(TickEvent e) {
            var now=DateTime.UtcNow;
            // A request older than 5 seconds times out; with ticks as the only check, the actual
            // wait can extend by up to one tick interval.
            List<ReadEvent> expired;
            lock (_pendingrequests) {
                expired=_pendingrequests.Where(
                    u => u.Key.AddSeconds(5)<now
                ).Select(u => u.Value).ToList();
                foreach (var d in expired) {
                    _pendingrequests.Remove(d.Request.Timestamp);
                }
            }
            foreach (var d in expired) {
                // A timed-out read with a trigger also completes the triggering query with the
                // same timeout.
                var timeout=new TimeoutException("E4062-10: timeout waiting for MIF response.");
                d.Complete(timeout);
                d.Trigger?.Complete(timeout);
            }
            // The lookup repeats once 10 seconds have passed since the last completed lookup, not
            // since the last request, so an unanswered lookup is resent on every tick after that.
            if (LastLookup.AddSeconds(10)<now) {
                SendLookupRequest();
            }
        }

        // processes source updates:
        private void ProcessSourceStatus(SourceStatusEvent e) {
            SourceEntry se;
            var sa=e.SEP.ServiceAddress;
            if (!_sources.TryGetValue(sa,out se)) {
                se=new SourceEntry(this,e.SEP);
                _sources.Add(sa,se);
                Trace(true,"M4122-10: CUBE/MI client source "+se.Key.Quote()+" added:",e.SEP.ToDebugString());
            } else {
                se.Update(e.SEP);
            }
            // Binding and Start are repeated for every lookup hit, including sources already
            // known.
            Adapter.Bind(e.SEP,BindAction.Bind);
            se.Start();
        }

        // processes lookup completed events:
        private void ProcessLookupCompleted(LookupCompletedEvent e) {
            LastLookup=DateTime.UtcNow;
            if (State is Connecting) {
                // Running is reached only once at least one source was found; with none, the
                // client stays in Connecting and start callers keep waiting.
                if (0<_sources.Count) {
                    SetState(new Running());
                }                
            } else if (State is Running) {
                // Losing all sources sends the client back to Connecting, which triggers a new
                // lookup. Sources are never removed from this map here, so only an empty lookup
                // before any source exists keeps this count at zero.
                if (_sources.Count==0) {
                    SetState(new Connecting());
                }
            }
        }

        // creates a request message:
        private Message CreateRequest(ReadEvent e) {
            // Without a source address the request goes to this node's own adapter address.
            var destaddr=e.Address??Adapter.LocalAddress;
            var relay=new RelayMessage(null);
            relay.Type=new MessageType(MessageKind.ManagementInformation);
            // A fresh timestamp per request is what responses echo back and the pending map is
            // keyed by.
            relay.Timestamp=TimestampFactory.GetNextTimestamp();
            relay.Recipient=destaddr;
            relay.Sender=Address;

            // serialize the request into the body stream:
            using (var buffer=new MemoryStream()) {
                var ser=new MISerializer();
                ser.Serialize(e.Query,buffer);
                // Rewinds the buffer so the whole serialized query is copied, not the empty tail
                // after writing.
                buffer.Position=0;
                buffer.CopyTo(relay.Body);
            }
            relay.Body.Flush();
            
            return relay;
        }

        // dispatches a query request to any of the sources:
        private bool QueryDispatch(QueryEvent e) {
            const string group="Sources";
            var accepted=false;
            var analyzer=new MIQueryAnalyzer(e.Query);
            Trace(Verbose,LogSeverity.network,"R5177-03: CUBE/MI client query "+analyzer.Path.Quote()+" dispatch ...");
            
            // accept queries of the client itself ...
            if (analyzer.NumberOfSegments==0) {
                // A query with no path segments is answered locally with this client's own record
                // and its Sources collection, so nothing is tunneled and false makes ProcessQuery
                // complete it now.
                e.Result=CreateResult()
                    .WithRecordSet(GetSelfRS())
                    .WithRecordSet(GetCollectionRS());
                accepted=false;
            } else {
                var name=analyzer.Names.First();
                // The first path segment selects either the local Sources listing or a source by
                // host name; the remaining path is sent to that source as a nested query.
                if (name==group) {
                    e.Result=CreateResult()
                        .WithRecordSet(GetSourcesRS());
                    accepted=false;
                } else {
                    
                    // attempt to locate the corresponding source ...
                    if (_sourcekeys.TryGetValue(name,out var se)) {
                        accepted=ReadRequestToSource(e,se,analyzer.CreateNestedQuery());
                    } else {
                        throw new NotSupportedException("E4126-11: CUBE/MI client did not accept query "+analyzer.Path.Quote()+".");
                    }
                }
            }            
            return accepted;
        }

        // tunnels a request to a remote host:
        private bool ReadRequestToSource(
			QueryEvent eTrigger, // can be null
			SourceEntry entry,
			MIQuery query
        ) {
            var e=new ReadEvent(entry,eTrigger,query);
            QueueEvent(e);
            return true;
        }

        // wake up the waiting thread:
        private async void ReadComplete(ReadEvent e) {
            Exception error=null;
            var result=CreateResult();
            var trigger=e.Trigger;
            var response=e.Response;
            var entry=e.Source;
            // The host name labels the result, falling back to the source key when it is null.
            result.ContainerPath=entry.HostName??entry.Key;
            try {
                if (response is RelayMessage relay) {
                    result=result.WithNestedResult(await ReadDecodeRelayResult(relay));
                } else if (response is TransmissionStatusMessage tx) {
                    throw new TransmissionErrorException(tx.StatusCode,tx.ReasonText);
                } else if (response is ServiceStatusMessage st) {
                    throw new ServiceStatusException(st.StatusCode,st.ErrorMessage);
                } else {
                    throw new ApplicationException("E4062-08: CUBE/MI client did not accept response message ["+response+"].");
                }
            } catch (Exception x) {
                error=x;
                Warning(true,"W4126-19: CUBE/MI client request to ["+entry.Key+"] failed:",x);
                // Failures are recorded both as the task error and as the result's error message,
                // so waiters get both.
                result.ErrorMessage=x.ToSummaryString();
            }
            e.Result=result;
            e.Complete(error);
            // A read started by a query also completes that query with the same result and error.
            if (trigger!=null) {
                trigger.Result=result;
                trigger.Complete(error);
            }            
        }

        // parses a response .
        private async Task<MIResult> ReadDecodeRelayResult(RelayMessage relay) {
            MIResult result;
            try {
                using (var buffer=new MemoryStream()) {
                    await relay.Body.CopyToAsync(buffer);
                    buffer.Position=0;
                    var ser=new MISerializer();
                    var rs=(MIResult)ser.Deserialize(buffer);
                    result=rs;
                }            
            } catch (Exception x) {
                result=new MIResult();
                result.ErrorMessage=x.ToSummaryString();
            }
            return result;
        }

        // a query result accumulator:
        private MIResult CreateResult() {
            return new MIResult(){ Origin=GetType().Name };
        }

        // a self record set:
        private MIRecordSet GetSelfRS() {
            var self=new CubeMifClientMI();
            self.LogicalAddress=Address.ToString();
            self.Implementation=GetType().AssemblyQualifiedName;
            return MIRecordSetFactory.CreateSelf(self);
        }

        // returns a collection rs:
        private MIRecordSet GetCollectionRS() {
            return MIRecordSetFactory.CreateCollection(
				new MICollection("Sources")
            );
        }

        // a list of sources:
        private MIRecordSet GetSourcesRS() {
            return MIRecordSetFactory.Create(
                "Sources",
                _sourcekeys.Values.Where(
                    s => s.IsAvailable
                ).Select(
                    s => s.SourceMI
                ),
                MIRecordSetFlags.None
            );
        }

        #endregion

        #region Internal Interface

        internal async Task<MIResult> QuerySource(
            SourceEntry entry,
            MIQuery query
        ) {
            // Must not be called from the event loop itself: it waits on an event that only the
            // loop can process, which would deadlock.
            Check(!IsProcessing);
            var e=new ReadEvent(entry,null,query);
            return await QueueEvent(e).Task;
        }

        internal void EnableSource(
            SourceEntry entry,
            bool enable
        ) {
            // Locked because sources enable and disable themselves from outside the event loop
            // while dispatch reads this map.
            lock (_sourcekeys) {
                if (enable) {
                    // Host names are the keys, so a later source with the same name replaces the
                    // earlier one.
                    _sourcekeys[entry.HostName]=entry;
                    Trace(true,"M5180-08: CUBE/MI source "+entry.HostName.Quote()+" address "+entry.ServiceAddress+" added.");
                } else {
                    if (_sourcekeys.Remove(entry.HostName)) {
                        Trace(true,"M5180-08: CUBE/MI source "+entry.HostName.Quote()+" removed.");
                    }
                }
            }
        }

        #endregion

        #region Details

        private readonly Dictionary<DateTime,ReadEvent> _pendingrequests;
		private readonly Dictionary<NetworkAddress,SourceEntry> _sources;
        private readonly Dictionary<string,SourceEntry> _sourcekeys;
        private readonly WaitableEventQueue<StartEvent> _startwaiters;
        private readonly Lazy<string> _servicename;

        /// <summary>
        /// Time of last service lookup request.
        /// </summary>
        protected DateTime LastLookup { get; private set; }

        private class Connecting : StateBase {
            public Connecting() {}
        }
        private class Running : StateBase {
            public Running() {}
        }

        private class StartEvent : WaitableEventTaskBase<int> {
            public StartEvent() {}
        }

        private class QueryEvent : WaitableEventTaskBase<MIQuery,MIResult> {
            public MIQuery Query => Parameters;
            public QueryEvent(MIQuery query) : base(query) {}
        }

        private class ReadEvent : WaitableEventTaskBase<MIQuery,MIResult> {
            public NetworkAddress Address => Source.ServiceAddress;
            public MIQuery Query => Parameters;
            public SourceEntry Source { get; }
            public QueryEvent Trigger { get; }
            public Message Request { get; set; }
            public Message Response { get; set; }
            public ReadEvent(SourceEntry entry,QueryEvent trigger,MIQuery query) : base(query) {
				Source=entry??throw new ArgumentNullException(nameof(entry));
                Trigger=trigger;
            }
        }

        private class SourceStatusEvent : EventBase {
            public ServiceEndpointDescriptor SEP { get; }
            public SourceStatusEvent(ServiceEndpointDescriptor sep) {
                SEP=sep;
            }
        }

        private class LookupCompletedEvent : EventBase {
            public LookupCompletedEvent() {}
        }

        private class TickEvent : EventBase {
            public TickEvent() {}
        }

        private class PopulateEvent : WaitableEventTaskBase<int> {
            public PopulateEvent() {}
        }

        /// <summary>
        /// Determines whether a given event type shows in trace.
        /// </summary>
        /// <param name="e">Event.</param>
        /// <returns>True if the given event is not a tick event, false
        /// otherwise.</returns>
        protected override bool ShouldShowEvent(object e) {
            // Ticks are left out of the event trace because they fire continuously.
            return e is not TickEvent;
        }

        /// <summary>
        /// Gets a flag determining whether I/O shows.
        /// </summary>
        public override bool ShowIO => base.ShowIO||ClassTrace.IsTraceEnabled(typeof(CubeMifClientIOTraceFlags));
    
        /// <summary>
        /// Overridden to return <c>true</c> when the trace flags are set.
        /// </summary>
        protected override bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(CubeMifClientEventsTraceFlags));

        /// <summary>
        /// Overridden to return the base value.
        /// </summary>
        protected override bool Verbose => base.Verbose;

        // checks if the given condition is true:
        protected void Check(bool condition) {
            // Reports a broken calling rule as InvalidOperationException rather than continuing.
            if (!condition) {
                throw new InvalidOperationException("E5180-01: CUBE/MI check failed.");
            }
        }        

        // validates the service name:
        private string ValidateServiceName() {
            var sn=CubeMifConverter.GetServiceName(ManagementDomainID);
            Trace(true,"E5180-11: CUBE/MI using service-name "+sn.Quote()+".");
            return sn;
        }

        #endregion
    }
}
