using System;
using System.Threading.Tasks;

using Common;
using Common.Stateful;

using BRIVOTEC.Network;
using BRIVOTEC.Network.Exceptions;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Network.Physical.Serialization;
using BRIVOTEC.Security.Data;
using BRIVOTEC.Security.Abstract;

namespace BRIVOTEC.Security
{
    /// <summary>
    /// Represents the authentication-implementation for a network in which
    /// the local node is an end-point in the <see cref="CubeNet"/>.
    /// </summary>
    internal class CubeNetAuthenticationSession : StatefulObject, IAuthenticationSession, IAuthenticationProtocolHost, ICertificateKeyMap
    {
        /// <summary>
        /// "_syncroot" serves as root object for synchronization.
        /// </summary>
        protected readonly object _syncroot = new object();

        /// <summary>
        /// Initiates a new <see cref="CubeNetAuthenticationSession"/> object.
        /// </summary>
        /// <param name="manager">manager</param>
        /// <param name="isresponder">isresponder</param>
        /// <param name="protocolfactory">protocolfactory</param>
        /// <param name="origin">origin</param>
        /// <param name="destination">destination</param>
        public CubeNetAuthenticationSession(
            IAuthenticationManager manager, bool isresponder,
            Func<IAuthenticationProtocolHost, IAuthenticationProtocol> protocolfactory,
            NetworkAddress origin, NetworkAddress destination)
        {
            _id = ObjectNumberFactory.GetNextID();
            Destination = destination;
            IsResponder = isresponder;
            Manager = manager;
            Origin = origin;

            // The protocol is created on first use, so the factory sees a fully constructed
            // session; the first call to Protocol fixes which protocol instance serves the whole
            // session.
            _protocol = new Lazy<IAuthenticationProtocol>(() => protocolfactory.Invoke(this));
            // Derived from the protocol's session key on first read, so reading SessionIdentifier
            // before the protocol has agreed a key yields whatever the protocol returns at that
            // point.
            _sessionidentifier = new Lazy<byte[]>(ValidateSessionIdentifier);
            _messageprotection = new Lazy<IMessageProtection>(() => new MessageProtectionHelper());
            _completionwaiters = new WaitableEventQueue<WaiterEvent>();

            #region Session Events

            // Every public entry point queues one of these events, so state changes run through
            // the event handlers one at a time instead of on the callers' threads.
            AddHandler<WaiterEvent>(ProcessWaiter);
            AddHandler<TransactEvent>(ProcessTransact);
            AddHandler<ProtocolCompletedEvent>(ProcessProtocolCompleted);
            AddHandler<DisposeEvent>(ProcessDispose);

            #endregion
        }

        /// <summary>
        /// Gets a flag that indicates if verbose logging is enabled.
        /// </summary>
        private bool Verbose => ClassTrace.IsTraceEnabled(typeof(CubeNetAuthenticationSession));

        #region Session Events

        /// <summary>
        /// Represents events to wait for the authentication session to complete.
        /// </summary>
        protected class WaiterEvent : WaitableEventTaskBase<int>
        {
            public WaiterEvent() { }
        }

        /// <summary>
        /// Represents events to transact an authentication message.
        /// </summary>
        protected class TransactEvent : WaitableEventTaskBase<Message, Message>
        {
            public TransactEvent(Message parameters) : base(parameters) { }
        }

        /// <summary>
        /// Represents events signalling that the authentication protocol completed.
        /// </summary>
        protected class ProtocolCompletedEvent : EventBase
        {
            public ProtocolCompletedEvent() { }
        }

        /// <summary>
        /// Represent events for the <see cref="Dispose"/> method.
        /// </summary>
        protected class DisposeEvent : EventBase
        {
            public DisposeEvent() { }
        }

        #endregion
        #region Session States

        /// <summary>
        /// Represents state transitioning states for the <see cref="CubeNetAuthenticationSession"/> object.
        /// </summary>
        protected abstract class Pending : StateBase { }

        /// <summary>
        /// Represents in-progress state for the <see cref="CubeNetAuthenticationSession"/> as a client.
        /// </summary>
        protected class ClientPending : Pending { }

        /// <summary>
        /// Represents in-progress state for the <see cref="CubeNetAuthenticationSession"/> as a host.
        /// </summary>
        protected class HostPending : Pending { }

        /// <summary>
        /// Represents the state of a <see cref="CubeNetAuthenticationSession"/> that failed to authenticate.
        /// </summary>
        protected class Failed : StateBase
        {
            public Failed(Exception error)
            {
                Error = error;
                TimeEntered = DateTime.UtcNow;
            }

            /// <summary>
            /// Gets the exception because of which the session failed.
            /// </summary>
            public Exception Error { get; }

            /// <summary>
            /// Gets the time at which the <see cref="Failed"/> state was entered.
            /// </summary>
            public DateTime TimeEntered { get; }
        }

        /// <summary>
        /// Represents the state of a <see cref="CubeNetAuthenticationSession"/> that authenticate successfully.
        /// </summary>
        protected class Ready : StateBase { }

        #endregion

        /// <inheritdoc />
        public override string ToString()
        {
            return GetType().Name + "(" + _id + ")";
        }

        /// <inheritdoc />
        public string ToDebugString()
        {
            return "S2(" + Origin + (IsResponder ? "<=" : "=>") + Destination + ")";
        }

        private byte[] ValidateSessionIdentifier()
        {
            return Protocol.DeriveSessionKey("session-identifier".ToUTF8());
        }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            // Disposal is queued like any other event, so handlers already queued still run before
            // the session reaches Final.
            QueueEvent(new DisposeEvent());
        }

        /// <inheritdoc />
        public Task<Message> Transact(Message input)
        {
            return QueueEvent(new TransactEvent(input)).Task;
        }

        /// <inheritdoc />
        public byte[] DeriveSessionKey(byte[] tweak = null)
        {
            return Protocol.DeriveSessionKey(tweak);
        }

        /// <inheritdoc />
        public Task EnqueueWaiter()
        {
            return QueueEvent(new WaiterEvent()).Task;
        }

        /// <inheritdoc />
        public SessionResponseStatus Report(Exception error)
        {
            return (error == null) ? SessionResponseStatus.Continue : SessionResponseStatus.Abort;
        }

        /// <summary>
        /// A session holds no ticket store: the client side keeps the token it was given, and the
        /// host side hands out a fresh one.
        /// </summary>
        AccessTokenInfo IAuthenticationProtocolHost.Register(IContingentAccessTicket ticket, AccessTokenInfo token, int options)
        {
            return token ?? AccessTokenFactory.CreateAccessToken(ticket);
        }

        /// <summary>
        /// A peer certificate is accepted when its key is trusted for the other party's network name.
        /// </summary>
        bool IAuthenticationProtocolHost.Validate(System.Security.Cryptography.X509Certificates.X509Certificate2 cert, string purpose)
        {
            var key = Manager.Security.LoadPublicKey(cert);
            return BRIVOTEC.Network.Logical.NetworkAddressManager.ValidateNetworkAddressTrust(this, key, Destination.NetworkName);
        }

        System.Security.Cryptography.X509Certificates.X509Certificate2 ICertificateKeyMap.Lookup(string keyid)
        {
            return _certmap.Lookup(keyid);
        }

        bool ICertificateKeyMap.Insert(System.Security.Cryptography.X509Certificates.X509Certificate2 cert)
        {
            return _certmap.Insert(cert);
        }


        #region State Event Handlers

        /// <inheritdoc />
        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);

            if (snew is ClientPending)
            {
                // Entering ClientPending sends the first handshake message, built from the
                // protocol's opening output, to the destination.
                Manager.Adapter.Dispatch(CreateAuthenticationRequest(), null);
            }
            else if (snew is Ready)
            {
                OnEnterConclusiveState(null);
            }
            else if (State is Failed fl)
            {
                OnEnterConclusiveState(fl.Error);
            }
            else if (State is Final)
            {
                // Waiters still queued when the session is disposed are completed with
                // ObjectDisposedException so that none of their tasks is left pending.
                _completionwaiters.Complete(new ObjectDisposedException("CubeNetAuthenticationSession"), null);
            }
        }

        /// <inheritdoc />
        protected override void OnExitState(StateBase sold)
        {
            base.OnExitState(sold);

            // The timing event starts only when leaving Initial for a working state; an
            // Initial-to-Final disposal never creates it.
            if (sold is Initial && !(State is Final))
            {
                _perfe = new Common.Statistics.PerformanceEvent("CUBE.Network.Authentication.Session");
            }
        }

        private void OnEnterConclusiveState(Exception error)
        {
            // LastChangeTime records when the session last reached Ready or Failed; InitiateHost
            // uses it to decide when a fresh host handshake may restart a Ready session.
            LastChangeTime = DateTime.UtcNow;

            if (error != null)
            {
                _perfe.AddEventKey("CUBE.Network.Authentication.Session.Error");
            }

            _perfe.Dispose();
            Trace(Verbose,
                    (error == null) ? LogSeverity.indication : LogSeverity.error,
                    "R5198-07: authentication session " + ((error == null) ? "successful" : "failed") + ".", error);

            // A null error completes every queued waiter successfully; otherwise each waiter
            // receives the failure.
            _completionwaiters.Complete(error, null);
        }

        #endregion

        #region Event Handlers

        private void ProcessWaiter(WaiterEvent e)
        {
            bool queued = false;
            Exception error = null;
            try
            {
                // Waiting on a session still in Initial makes it the client side and starts the
                // handshake; waiting on a host-side session throws here and that waiter fails.
                if (!(State is Ready || State is Failed)) InitiateClient();

                if (State is Pending)
                {
                    // The waiter stays queued until a conclusive state is reached; a waiter that
                    // is queued must not be completed again below.
                    queued = _completionwaiters.Enqueue(e);
                }
                else if (!(State is Ready))
                {
                    if (State is Failed fl)
                    {
                        error = fl.Error;
                    }
                    else
                    {
                        throw new InvalidOperationException("E5192-04: cannot wait in state [" + State + "].");
                    }
                }
            }
            catch (Exception xouter)
            {
                error = xouter;
            }

            // Ready and Failed sessions complete the waiter at once, with null or the stored
            // failure.
            if (!queued) e.Complete(error);
        }

        private void ProcessTransact(TransactEvent e)
        {
            Exception error = null;
            try
            {
                // Messages that are not RelayMessage complete with a null result and no error.
                if (e.Parameters is RelayMessage input)
                {
                    if (input.IsRequest)
                    {
                        // An incoming request turns an Initial session into the host side, or
                        // restarts a Ready one after the hold-off in InitiateHost.
                        InitiateHost();
                        e.Result = AcceptAuthRequest(input);
                    }
                    else
                    {
                        // A response is accepted only while the session is a client in progress,
                        // so late or stray responses fail this transaction without changing the
                        // session state.
                        if (State is ClientPending)
                        {
                            e.Result = AcceptAuthResponse(input);
                        }
                        else
                        {
                            throw new InvalidOperationException("E5194-03: cannot accept authentication response in state [" + State + "].");
                        }
                    }
                }
            }
            catch (Exception xouter)
            {
                error = xouter;
            }

            e.Complete(error);
        }

        private void ProcessProtocolCompleted(ProtocolCompletedEvent e)
        {
            // Completion is acted on only while pending, so a duplicate completion event queued
            // after Ready or Failed is reported instead of changing state again.
            if (State is Pending)
            {
                Exception error = Protocol.Error;
                if (error != null)
                {
                    SetState(new Failed(error));
                }
                else
                {
                    // The remote certificate is stored before entering Ready, so waiters released
                    // on Ready can already read it.
                    Certificate = Protocol.RemoteCredential;
                    SetState(new Ready());
                }
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        private void ProcessDispose(DisposeEvent e)
        {
            if (!(State is Final))
            {
                SetState(new Final());
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        #endregion

        private void InitiateClient()
        {
            if (State is Initial)
            {
                SetState(new ClientPending());
            }
            else if (!(State is ClientPending))
            {
                throw new InvalidOperationException("E5194-02: cannot initiate client session in state [" + State + "].");
            }
        }

        private void InitiateHost()
        {
            if (State is Initial)
            {
                SetState(new HostPending());
            }
            else if (State is Ready && (LastChangeTime.AddSeconds(5.0) < DateTime.UtcNow))
            {
                SetState(new HostPending());
            }
            else if (!(State is HostPending))
            {
                throw new InvalidOperationException("E5194-01: cannot initiate host session in state [" + State + "].");
            }
        }

        private Message CreateAuthenticationRequest()
        {
            RelayMessage result = new RelayMessage((RelayStream)null)
            {
                Type = new MessageType(MessageKind.AuthenticationMessage),
                Recipient = Destination,
                Sender = Origin,
                AuthenticationData = Protocol.Transact(null),
            };

            // The body is flushed before the message is returned so it is complete when
            // dispatched.
            result.Body.Flush();
            return result;
        }

        private RelayMessage AcceptAuthRequest(RelayMessage authreq)
        {
            RelayMessage authres = new RelayMessage((RelayStream)null)
            {
                Type = authreq.Type,
            };

            byte[] authin;
            // A request without authentication data is rejected before it reaches the protocol.
            if ((authin = authreq.AuthenticationData) == null)
            {
                throw new AuthenticationException("E5204-08: authentication data required.");
            }

            authres.AuthenticationData = Protocol.Transact(authin);
            authres.Sender = authreq.Recipient;
            authres.Recipient = authreq.Sender;
            authres.Timestamp = UniqueTimeSource.GetUniqueTime();
            // The response echoes the request's timestamp so the client can pair it with its
            // request.
            authres.RequestTimestamp = authreq.Timestamp;
            authres.Body.Flush();

            // The host may finish in the same step in which it answers; completion is queued so it
            // is handled after this transaction returns.
            if (Protocol.IsCompleted)
            {
                QueueEvent(new ProtocolCompletedEvent());
            }

            return authres;
        }


        private Message AcceptAuthResponse(RelayMessage authres)
        {
            RelayMessage authrep = null;
            DateTime requestts = authres.RequestTimestamp;

            byte[] decisiondata = Protocol.Transact(authres.AuthenticationData);
            // Null output from the protocol means the client has nothing more to send, which marks
            // the handshake as done; the transaction then returns a null message.
            if (decisiondata != null)
            {
                authrep = new RelayMessage((RelayStream)null);
                authrep.Type = authres.Type;
                authrep.Sender = authres.Recipient;
                authrep.Recipient = authres.Sender;
                authrep.Timestamp = UniqueTimeSource.GetUniqueTime();
                authrep.AuthenticationData = decisiondata;
                authrep.Body.Flush();
            }
            else
            {
                QueueEvent(new ProtocolCompletedEvent());
            }

            return authrep;
        }

        #region Fields & Properties

        /// <summary>
        /// Gets the authenticated certificate of the other node.
        /// </summary>
        public CubeNetCertificate Certificate { get; private set; }

        /// <summary>
        /// Gets the target <see cref="NetworkAddress"/>.
        /// </summary>
        public NetworkAddress Destination { get; }

        /// <summary>
        /// Gets the exception because of which the session failed.
        /// </summary>
        public Exception Error => (State as Failed)?.Error;

        /// <summary>
        /// Gets a flag that indicates if the session is authenticated.
        /// </summary>
        public bool IsAuthenticated => (State is Ready);

        /// <summary>
        /// Gets a flag that indicates if the session failed authentication.
        /// </summary>
        public bool IsFailed => (State is Failed);

        /// <summary>
        /// Gets a flag that indicates if the session is pending authentication.
        /// </summary>
        public bool IsPending => (State is Initial || State is Pending);

        /// <summary>
        /// Gets a flag that indicates if this entity is the responding side of the session.
        /// </summary>
        public bool IsResponder { get; }

        /// <summary>
        /// Gets the time the session was last changed.
        /// </summary>
        public DateTime LastChangeTime { get; private set; }

        /// <summary>
        /// Gets the <see cref="IAuthenticationManager"/>.
        /// </summary>
        protected IAuthenticationManager Manager { get; }

        /// <summary>
        /// Gets the <see cref="IMessageProtection"/> object determining how to authenticate messages.
        /// </summary>
        public IMessageProtection MessageProtection => _messageprotection.Value;

        /// <summary>
        /// Gets the source <see cref="NetworkAddress"/>.
        /// </summary>
        public NetworkAddress Origin { get; }

        /// <summary>
        /// Gets the <see cref="IAuthenticationProtocol"/>.
        /// </summary>
        public IAuthenticationProtocol Protocol => _protocol.Value;

        /// <summary>
        /// Get the session-identifier.
        /// </summary>
        public byte[] SessionIdentifier => _sessionidentifier.Value;

        #endregion
        #region Underscore Fields

        private readonly Lazy<IAuthenticationProtocol> _protocol;
        private readonly Lazy<IMessageProtection> _messageprotection;
        private Common.Statistics.PerformanceEvent _perfe;
        private readonly Lazy<byte[]> _sessionidentifier;
        private readonly WaitableEventQueue<WaiterEvent> _completionwaiters;
        private readonly X509CertificateKeyMap _certmap = new X509CertificateKeyMap();
        private int _id;

        #endregion
    }
}
