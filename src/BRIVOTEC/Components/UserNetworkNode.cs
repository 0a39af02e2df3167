/*
 * Implements a network node that reaches the network through an INetworkAdapter: it looks up and
 * publishes services, sends requests and pairs replies with them, and answers ping and service
 * status requests. Lookup and publish requests are queued as TransactionEvent objects, whose
 * handler sends the message and registers a ResponseWaitEvent in a map keyed by the request
 * Timestamp. Incoming messages enter through INetworkNode.Transact, and OnResponseReceived
 * completes the waiter whose key equals the reply's RequestTimestamp, which in turn completes the
 * queued event. Pings use a separate list of blocking ResponseWaiter objects matched by the same
 * timestamp rule. Derived classes change behaviour through the virtual On... methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Common;
using Common.Stateful;

using BRIVOTEC.Components.Data;
using BRIVOTEC.Exceptions;
using ServicePublicationException = BRIVOTEC.Exceptions.ServicePublicationException;
using BRIVOTEC.Infrastructure;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Exceptions;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Security;

namespace BRIVOTEC.Components
{
    public abstract class UserNetworkNode : StatefulObject, INetworkNode
    {
        /// <summary>
        /// Pending replies keyed by the request Timestamp; a reply finds its entry through its
        /// RequestTimestamp, so outstanding requests need distinct timestamps. Every access locks
        /// the dictionary itself.
        /// </summary>
        readonly Dictionary<DateTime, ResponseWaitEvent> _waitmap;
        public INetworkAdapter Adapter { get; }
        public NetworkAddress Address { get; }
        public IAuthenticationManager AuthMgr
        {
            get
            {
                // Fetched from the adapter on every read, not cached on the node.
                return Adapter.GetService<IAuthenticationManager>();
            }
        }
        public bool DisposeAdapterOnClose { get; set; }
        public bool IsPingServerEnabled { get; set; }
        /// <summary>
        /// Set by ServiceLookupAsync; used as the default recipient by TransactMessage and
        /// TransactStream, and required by ServicePing.
        /// </summary>
        public NetworkAddress ServiceAddress { get; set; }
        public string Tag { get; set; }
        protected TimerScheduler Timers { get; }
        /// <summary>
        /// Blocking ping waiters, kept apart from _waitmap; every access locks the list.
        /// </summary>
        List<ResponseWaiter> Waiters { get; }
        public UserNetworkNode(INetworkAdapter adapter, NetworkAddress address = null)
        {
            this.Adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
            // Without an explicit address the node gets a freshly allocated one.
            this.Address = address ?? NetworkAddressManager.AllocateAddress("A");
            this.IsPingServerEnabled = true;
            this._waitmap = new Dictionary<DateTime, ResponseWaitEvent>();
            this.Waiters = new List<ResponseWaiter>();
            // schedulers
            this.Timers = new TimerScheduler();

            // ServiceLookup, ServiceLookupAsync and ServicePublishAsync queue a TransactionEvent,
            // which reaches ProcessTransaction through this registration.
            AddHandler<RequestContinueEvent>(ProcessRequestContinue);
            AddHandler<TransactionEvent>(ProcessTransaction);
            // subscribe to my address
            ComponentRegistry.Instance.Register(this);
            // Dispose reverses this with BindAction.Unbind.
            Adapter.Bind(this, BindAction.Bind);
        }
        public virtual bool ShowUnprocessed => true;
        public virtual bool ShowIO => false;
        public virtual bool ShowServiceRegistration => false;
        protected virtual bool Verbose => false;
        public override string ToString()
        {
            // The cast to object lets ?? pick between a string and a NetworkAddress; Tag wins when
            // it is not null.
            return GetType().Name + "(" + ((object)this.Tag ?? this.Address) + ")";
        }
        protected void TraceIO(Message message, bool sending, string tag)
        {
            if (!this.ShowIO) return;
            // Ping and lookup traffic is skipped even when ShowIO is on.
            if (message is NetworkStatusMessage) return;
            Log.Create(LogSeverity.network)
                .WithHeader("[{0,-30}] {1}: {2} {3} {4}",
                        this,
                        tag,
                        sending ? "<====" : "====>",
                        message.AuthenticationData == null ? " " : "@",
                        "[" + message + "]:")
                .WithFormattedData(message)
                .Submit();
        }
        protected virtual NetworkStatusMessage CreateServiceLookupRequest(string servicename, int depth = 1)
        {
            if (servicename is null) throw new ArgumentNullException(nameof(servicename));

            // Addressed to the adapter's own LocalAddress rather than to ServiceAddress, so
            // resolution is requested from the local adapter.
            var reply = new NetworkStatusMessage()
            {
                Timestamp = UniqueTimeSource.GetUniqueTime(),
                Recipient = this.Adapter.LocalAddress,
                Sender = this.Address,
            };
            reply.WithContent(NetworkMessageFactory.CreateServiceLookup(servicename, depth));
            return reply;
        }
        protected virtual NetworkStatusMessage CreateServicePublishRequest(string servicename, bool revoke = false)
        {
            var msg = new NetworkStatusMessage()
            {
                Sender = this.Address,
                Recipient = this.Adapter.LocalAddress,
                Timestamp = UniqueTimeSource.GetUniqueTime(),
            };
            msg.WithContent(NetworkMessageFactory.CreateServicePublication(this.Adapter, this, servicename, revoke, BindScope.Publication));
            return msg;
        }
        /// <summary>
        /// Runs each queued message through the normal incoming path and pushes the replies
        /// straight to the adapter instead of returning them to a caller.
        /// </summary>
        void ProcessRequestContinue(RequestContinueEvent e)
        {
            foreach (var req in e.Messages)
            {
                var reply = TransactInternal(req);
                foreach (var rep in reply)
                {
                    this.Adapter.Dispatch(rep);
                }
            }
        }
        void ProcessTransaction(TransactionEvent e)
        {
            var response = e.Parameters;
            // The callback runs when OnResponseReceived completes the response waiter; it copies
            // the reply into the transaction event unless that event already carries an error,
            // then completes it, which resumes the awaiting caller.
            SendRequest(response, er =>
            {
                Exception error;
                if ((error = e.Error) == null)
                {
                    e.Result = er.Result;
                }
                e.Complete(error);
            });
        }
        /// <summary>
        /// Collects endpoints from every resolver element in the reply; unlike ServiceLookupAsync
        /// it neither checks the status code nor binds an endpoint or changes ServiceAddress.
        /// </summary>
        public async Task<ServiceLookupResult> ServiceLookup(ServiceLookupParameters p)
        {

            var request = CreateServiceLookupRequest(p.ServiceName, p.Depth);
            var response = await this.QueueEvent(new TransactionEvent(request)).Task;
            if (!(response is NetworkStatusMessage msg)) throw new ApplicationException("E5059-12: unexpected [" + response + "].");

            return new ServiceLookupResult()
            {
                ServiceName = p.ServiceName,
                Endpoints = GetServiceEndpoints(msg),
            };
        }
        /// <summary>
        /// Resolves a service and makes its first endpoint the node's default target. The reply
        /// must hold exactly one ServiceResolverElement with a successful status and at least one
        /// endpoint; otherwise an exception is thrown.
        /// </summary>
        public async Task<NetworkAddress> ServiceLookupAsync(string servicename)   // throws:Exception
        {
            var request = CreateServiceLookupRequest(servicename);

            var response = await this.QueueEvent(new TransactionEvent(request)).Task;

            if (!(response is NetworkStatusMessage msg)) throw new ApplicationException("E5059-12: unexpected [" + response + "].");

            Check("Contents", msg.Contents != null && 1 == msg.Contents.Count);

            var element = msg.Contents[0] as ServiceResolverElement;
            Check("Element", element != null);
            if (element.StatusCode != ServiceResolverStatusCode.Successful)
            {
                throw new ServiceLookupException($"E5122-11: service {servicename.Quote()} resolution failed.")
                    .ParseSummaryErrorMessage(element.ErrorMessage);
            }
            if (element.Endpoints is null || !element.Endpoints.Any())
            {
                throw new ServiceLookupException($"E5061-15: service {servicename.Quote()} endpoint unavailable.");
            }

            var sep = element.Endpoints?.FirstOrDefault();
            Check("SEP", sep != null);
            Trace(ShowServiceRegistration, LogSeverity.network, "M4029-09: found " + element.Endpoints?.Count + " endpoint(s), using " + sep.ServiceAddress + ".");
            // The endpoint is bound to the adapter before ServiceAddress is set, so later sends to
            // that address can be routed.
            Adapter.Bind(sep, BindAction.Bind);
            ServiceAddress = sep.ServiceAddress;

            Trace(Verbose, $"M5061-12: using service {ServiceAddress}.");
            return ServiceAddress;
        }
        /// <summary>
        /// Like ServiceLookupAsync the reply must hold exactly one resolver element; only a
        /// successful status reaches OnServicePublished.
        /// </summary>
        public async Task ServicePublishAsync(string servicename, bool revoke = false)
        {
            var msg = CreateServicePublishRequest(servicename, revoke);
            var response = await this.QueueEvent(new TransactionEvent(msg)).Task;

            var msgresponse = ReceiveNetworkStatus(response);
            Check("Contents", msgresponse.Contents != null && 1 == msgresponse.Contents.Count);

            var element = msgresponse.Contents[0] as ServiceResolverElement;
            Check("Element", element != null);
            if (element.StatusCode != ServiceResolverStatusCode.Successful)
            {
                throw new ServicePublicationException($"E5170-07: service {servicename.Quote()} publication failed ({element.StatusCode}).")
                    .ParseSummaryErrorMessage(element.ErrorMessage);
            }
            OnServicePublished(element);
        }
        public void ServicePublish(string servicename)
        {
            // Blocks the caller; because Task.Wait is used, a failure surfaces as an
            // AggregateException wrapping the real exception.
            ServicePublishAsync(servicename).Wait();
        }
        /// <summary>
        /// Sends a ping to ServiceAddress and blocks until a reply with the same RequestTimestamp
        /// arrives or the waiter's five-second default runs out. The reply must echo usertext,
        /// which ReplyToPing does on the other side.
        /// </summary>
        public void ServicePing(string usertext = null)
        {
            Check("ServiceAddress", this.ServiceAddress != null);
            var msg = NetworkMessageFactory.CreateNetworkStatusRequest(this, this.ServiceAddress);
            msg.Timestamp = UniqueTimeSource.GetUniqueTime();
            msg.UserText = usertext;
            NetworkStatusMessage reply;
            // The waiter is listed before Send so a reply arriving at once still finds it.
            var waiter = new ResponseWaiter<NetworkStatusMessage>(msg.Timestamp);
            lock (this.Waiters)
            {
                this.Waiters.Add(waiter);
            }
            Send(msg);
            // The result of Wait is not checked; a timeout shows up as a null Response, which the
            // check below turns into an exception.
            waiter.Wait();
            // A waiter whose reply never came is taken out here, so unanswered pings do not pile up.
            lock (this.Waiters)
            {
                this.Waiters.Remove(waiter);
            }
            reply = waiter.Response;
            Check("Response", reply != null);
            Check("UserText", reply.UserText == usertext);
        }

        /// <summary>
        /// Registers its waiter directly instead of queuing a TransactionEvent, so it does not go
        /// through SendRequest. Missing sender, recipient and timestamp are filled from the node,
        /// ServiceAddress and TimestampFactory.
        /// </summary>
        public async Task<Message> TransactMessage(Message request)
        {
            Check("IsRequest", request.IsRequest);

            request.Sender = request.Sender ?? this.Address;
            request.Recipient = request.Recipient ?? this.ServiceAddress;
            request.Timestamp = default(DateTime) == request.Timestamp ? TimestampFactory.GetNextTimestamp() : request.Timestamp;

            //
            // register response message waiter
            //
            var waiter = RegisterResponseWaiter(request);

            Send(request);
            return await waiter.Task;
        }
        /// <summary>
        /// Streams input to a service inside a RelayMessage and returns the reply body as a
        /// MemoryStream positioned at 0. The serviceaddress argument overrides ServiceAddress, and
        /// authdata and session go into the relay setup.
        /// </summary>
        public async Task<Stream> TransactStream(Stream input,
            NetworkAddress serviceaddress = null,
            CancellationToken cts = default,
            byte[] authdata = null,
            long? session = null)
        {
            //
            // send request message
            //
            serviceaddress = serviceaddress ?? this.ServiceAddress;
            Check("ServiceAddress", serviceaddress != null);
            var request = new RelayMessage()
            {
                Timestamp = UniqueTimeSource.GetUniqueTime(),
                Recipient = serviceaddress,
                Sender = this.Address,
                Session = session ?? default,
                Setup = new RelaySetupData()
                {
                    AccessToken = authdata,
                },
            };
            // Registered before Send so a reply that comes back while the body is still being
            // copied is not lost.
            var waiter = RegisterResponseWaiter(request);
            
            Send(request);

            // send body
            await new CopyStreamAsync(input, request.Body).Run(cts);
            // Flushing ends the outgoing body after the copy.
            request.Body.Flush();

            // receive response and body
            var response = await waiter.Task;
            // A ServiceStatusMessage reply means the service refused the request; its error
            // message becomes the exception summary.
            if (response is ServiceStatusMessage)
            {
                var m = response as ServiceStatusMessage;
                throw new ApplicationException("E5124-08: CUBE network service status error:")
                    .ParseSummaryErrorMessage(m.ErrorMessage);
            }

            // Derived classes may handle the status in OnTransmissionStatus, which only suppresses
            // the warning; the transaction still fails with the status code.
            if (response is TransmissionStatusMessage)
            {
                var m = response as TransmissionStatusMessage;
                if(!OnTransmissionStatus(m))
                {
                    Warning(this.ShowUnprocessed, "R5169-02: CUBE network transmission error [" + m + "]");
                }
                throw new TransmissionErrorException(m.StatusCode, "R5169-02: CUBE network stream transaction failed.");
            }

            Check("E5059-14: unexpected message [" + response + "]", response is RelayMessage);
            var replied = (RelayMessage)response;
            Check("Response", replied != null);
            Check("Body", replied.Body != null);
            // The reply body is copied fully into memory so the returned stream does not depend on
            // the relay message.
            Stream output = new MemoryStream();
            await new CopyStreamAsync(replied.Body, output).Run(cts);

            output.Position = 0;
            return output;
        }
        /// <summary>
        /// Fails with the same E5059-12 error as the lookups when the reply is not a
        /// NetworkStatusMessage.
        /// </summary>
        NetworkStatusMessage ReceiveNetworkStatus(Message message)
        {
            if (!(message is NetworkStatusMessage reply)) throw new ApplicationException("E5059-12: unexpected [" + message + "].");
            return reply;
        }
        /// <summary>
        /// Unbinds before the optional adapter disposal so the adapter no longer holds this node
        /// when it is torn down.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            this.Adapter.Bind(this, BindAction.Unbind);
            if (DisposeAdapterOnClose)
            {
                this.Adapter.Dispose();
            }
            base.Dispose(disposing);
        }
        IEnumerable<Message> INetworkNode.Transact(Message message)
        {
            TraceIO(message, false, "M4069-18");
            return this.TransactInternal(message);
        }
        /// <summary>
        /// An iterator: OnTransact runs only when the caller enumerates the result, and each reply
        /// is traced just before it is handed out.
        /// </summary>
        protected IEnumerable<Message> TransactInternal(Message message)
        {
            foreach (var response in OnTransact(message))
            {
                OnMessageBeforeToNetwork(response, true);
                yield return response;
            }
        }
        /// <summary>
        /// Must run on the processing thread (EnsureIsProcessing). Without a callback the waiter is
        /// flagged NoCallback, and OnResponseReceived then reports its reply as not consumed.
        /// </summary>
        protected ResponseWaitEvent SendRequest(Message message, Action<ResponseWaitEvent> callback = null)
        {
            EnsureIsProcessing();
            message.Timestamp = default(DateTime) == message.Timestamp ? TimestampFactory.GetNextTimestamp() : message.Timestamp;
            var waiter = RegisterResponseWaiter(message);
            if (callback != null)
            {
                waiter.OnComplete += (sender, args) => (callback).Invoke(waiter);
            }
            else
            {
                waiter.NoCallback = true;
            }
            Send(message);
            return waiter;
        }
        /// <summary>
        /// If a waiter already exists for the timestamp it is returned instead of a new one, so two
        /// requests with equal timestamps share one waiter and one reply.
        /// </summary>
        ResponseWaitEvent RegisterResponseWaiter(Message request)
        {
            ResponseWaitEvent waiter;
            var timestamp = request.Timestamp;
            lock (_waitmap)
            {
                if (!_waitmap.TryGetValue(timestamp, out waiter))
                {
                    waiter = new ResponseWaitEvent(request);
                    _waitmap[request.Timestamp] = waiter;
                }
            }
            return waiter;
        }
        /// <summary>
        /// Routes responses to OnResponseReceived and requests to OnRequestReceived; a request
        /// nobody handled gets a default reply if it is a ping or a service status query. Anything
        /// still unhandled is logged as unused.
        /// </summary>
        protected virtual IEnumerable<Message> OnTransact(Message message)
        {
            bool success = false;
            // A message counts as a request when it answers nothing, that is when its
            // RequestTimestamp is unset.
            bool request = message.RequestTimestamp == default(DateTime);

            EnsureNotProcessing();

            if (message.IsResponse)
            {
                success = OnResponseReceived(message);
            }
            else
            {
                success = OnRequestReceived(message);
            }

            if (!success && request)
            {
                if (message is NetworkStatusMessage nsmq)
                {
                    if (this.IsPingServerEnabled)
                    {
                        yield return ReplyToPing(nsmq);
                    }
                    // The ping counts as handled even when the ping server is off, so no warning
                    // is logged for it.
                    success = true;
                }
                else if (message is ServiceStatusMessage ssmq)
                {
                    var reply = OnServiceStatusRequest(ssmq);
                    if (reply != null)
                    {
                        yield return reply;
                    }

                    success = true;
                }
            }
            if (!success)
            {
                Warning(ShowUnprocessed, "W5062-39: incoming [" + message + "] was NOT used:", ObjectDebugFormatter.ToDebugString(message));
            }
        }
        /// <summary>
        /// Default reply swaps sender and recipient and always reports success.
        /// </summary>
        protected virtual Message OnServiceStatusRequest(ServiceStatusMessage ssmq)
        {
            return new ServiceStatusMessage()
            {
                Recipient = ssmq.Sender,
                Sender = ssmq.Recipient,
                Timestamp = UniqueTimeSource.GetUniqueTime(),
                RequestTimestamp = ssmq.Timestamp,
                StatusCode = ServiceStatusCode.Successful
            };
        }
        protected virtual bool OnRequestReceived(Message message)
        {
            return false;
        }
        /// <summary>
        /// Returns whether the response was consumed. A match in _waitmap counts only when the
        /// waiter has a callback; otherwise the ping waiters are tried.
        /// </summary>
        protected virtual bool OnResponseReceived(Message message)
        {

            bool login = false;
            ResponseWaitEvent waiter;
            var timestamp = message.RequestTimestamp;
            lock (_waitmap)
            {
                if (_waitmap.TryGetValue(timestamp, out waiter))
                {
                    // Removed under the lock so the waiter is completed at most once even if a
                    // duplicate reply arrives.
                    _waitmap.Remove(timestamp);
                }
            }
            if (waiter != null)
            {
                //
                // complete the response message waiter
                //
                waiter.Result = message;
                waiter.Complete(null);
                login = !waiter.NoCallback;
            }
            else
            {
                // Pings wait in the waiter list instead; a matched waiter leaves it.
                lock (this.Waiters)
                {
                    // RemoveAll calls Match on each waiter, which stores the reply and wakes a
                    // blocked ServicePing; a matched waiter leaves the list at the same time.
                    login = this.Waiters.RemoveAll(w => w.Match(message)) != 0;
                }
                if (!login)
                {
                    Warning(true, "W5062-40: incoming [" + message + "] response was not matched by a waiter.");
                }
            }
            return login;
        }
        protected virtual void OnServicePublished(ServiceResolverElement element)
        {
        }
        protected virtual void OnMessageBeforeToNetwork(Message message, bool inline)
        {
            TraceIO(message, true, inline ? "M4069-19" : "M4069-17");
        }
        /// <summary>
        /// Returning true only suppresses the warning in TransactStream; the caller still gets a
        /// TransmissionErrorException.
        /// </summary>
        protected virtual bool OnTransmissionStatus(TransmissionStatusMessage transmissionstatus)
        {
            return false;
        }
        /// <summary>
        /// Outgoing messages are traced with the non-inline tag before dispatch.
        /// </summary>
        protected void Send(Message message)
        {
            OnMessageBeforeToNetwork(message, false);
            this.Adapter.Dispatch(message);
        }
        /// <summary>
        /// Every failed check becomes an ApplicationException naming this node and the notice.
        /// </summary>
        void Check(string notice, bool condition)
        {
            if (!condition)
            {
                throw new ApplicationException("E4029-08: [" + this + "] failed CHECK: " + notice);
            }
        }
        /// <summary>
        /// Create reply for ping request.
        /// </summary>
        /// <param name="request">The ping request message.</param>
        /// <returns>The ping reply message.</returns>
        NetworkStatusMessage ReplyToPing(NetworkStatusMessage request)
        {
            var reply = NetworkMessageFactory.CreateNetworkStatusResponse(this, request);
            // Echoing UserText lets the pinging node confirm the reply belongs to its request.
            reply.UserText = request.UserText;
            return reply;
        }
        /// <summary>
        /// Retrieve endpoints from response message.
        /// </summary>
        /// <param name="response">The lookup response.</param>
        /// <returns>The endpoints received from the response.</returns>
        List<ServiceEndpointDescriptor> GetServiceEndpoints(NetworkStatusMessage response)
        {
            var eps = new List<ServiceEndpointDescriptor>();
            // Missing contents yield an empty list; non-resolver contents and elements without
            // endpoints are skipped.
            foreach (var content in response.Contents?.OfType<ServiceResolverElement>()??Enumerable.Empty<ServiceResolverElement>())
            {
                if (content.Endpoints != null)
                {
                    eps.AddRange(content.Endpoints);
                }
            }
            return eps;
        }
        protected class TransactionEvent : WaitableEventTaskBase<Message, Message>
        {
            public TransactionEvent(Message parameters) : base(parameters)
            {
            }
        }
        protected class ResponseWaitEvent : WaitableEventTaskBase<Message, Message>
        {
            /// <summary>
            /// Set by SendRequest when no callback was given.
            /// </summary>
            public bool NoCallback;
            public Message Request => this.Parameters;
            public Message Response => this.Result;
            public ResponseWaitEvent(Message request) : base(request)
            {
            }
        }
        protected class RequestContinueEvent : EventBase
        {
            public IEnumerable<Message> Messages { get; }
            public RequestContinueEvent(IEnumerable<Message> messages)
            {
                this.Messages = messages;
            }
        }
        protected class CloseEvent : WaitableEvent
        {
            public CloseEvent()
            {
            }
        }
        /// <summary>
        /// Provides for waiting a matching response message.
        /// </summary>
        abstract class ResponseWaiter
        {
            /// <summary>
            /// The event object is created only when someone actually waits, so waiters matched
            /// before Wait never allocate one.
            /// </summary>
            readonly Lazy<System.Threading.ManualResetEvent> _signal;
            protected abstract bool TryMatch(Message message);
            /// <summary>
            /// The signal named by the waiter is set to the signaled state.
            /// </summary>
            public bool WasCompleted { get; private set; }
            public ResponseWaiter()
            {
                this._signal = new Lazy<ManualResetEvent>(() => new ManualResetEvent(false));
            }
            /// <summary>
            /// Indicate that the waiter received matched message.
            /// </summary>
            /// <param name="message">The waiter with matched message.</param>
            public bool Match(Message message)
            {
                var matched = this.TryMatch(message);
                if (matched)
                {
                    this.WasCompleted = true;
                    // If no one is waiting yet there is no event to set; a later Wait returns at
                    // once through WasCompleted.
                    if (this._signal.IsValueCreated)
                    {
                        this._signal.Value.Set();
                    }
                }
                return matched;
            }
            /// <summary>
            /// Wait for matching, allowing for timeout.
            /// </summary>
            /// <param name="timeout">The time to wait in second.</param>
            public bool Wait(double timeout = 5)
            {
                if (this.WasCompleted)
                {
                    return true;
                }
                // The timeout is in seconds; the default 5 becomes 5000 milliseconds. Returns
                // false on timeout.
                return this._signal.Value.WaitOne((int)(1000 * timeout));
            }
        }
        /// <summary>
        /// Provides for waiting a strongly typed matching response message.
        /// </summary>
        class ResponseWaiter<T> : ResponseWaiter where T : Message
        {
            DateTime Timestamp { get; }
            public T Response { get; private set; }
            public ResponseWaiter(DateTime timestamp)
            {
                this.Timestamp = timestamp;
            }

            /// <summary>
            /// Stores the message only when its RequestTimestamp equals this waiter's timestamp and
            /// it is of type T; a matching timestamp with the wrong type does not match. Once a
            /// Response is stored, later calls also return true.
            /// </summary>
            protected override bool TryMatch(Message message)
            {
                if (this.Timestamp == message.RequestTimestamp)
                {
                    if (message is T)
                    {
                        this.Response = message as T;
                    }
                }
                return this.Response != null;
            }
        }
    }
}
