/*
 * Wraps a security protocol terminal in a locked state machine that runs an authentication
 * exchange and then exposes its outcome. A subclass constructor calls SetProtocol, which moves the
 * context from initial to processing, or straight to completed if the protocol is already ready.
 * Callers then pass messages through Process, where null input starts the protocol, until the
 * protocol reports ready; at that point a session ID is derived from the protocol's secret.
 * Complete records the final session identifier, the session object and the device flag, then
 * marks the context completed. The remote principal and the session info are built lazily and
 * cached, and every state change drops the cached session info.
 */
using Common;
using Security.ECAP;
using Security.Handles;
using Security.Interfaces;
using Security.Interfaces.Authentication;
using Security.Interfaces.KeyStores;
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading;
using Serialization;
using Security.Diagnostics;

namespace Security.Authentication
{
    internal abstract class AuthenticationContext : IAuthenticationContext2, IServiceProvider, IAuthenticationContextCredentials, IAuthenticationContextSession, IAuthenticationContextCompletion, IEncryptionKeySecret, IKeyHandle, IEncryptionKeyData
    {
        /// <summary>
        /// May be null; it is only consulted for an IDelegationCallback when the remote side
        /// requested a name.
        /// </summary>
        private readonly IServiceProvider _sp;
        private readonly ISecurityPrincipal _local;
        private readonly object _requestor;

        /// <summary>
        /// Filled on first access once the protocol is ready; see GetRemotePrincipal.
        /// </summary>
        private ISecurityPrincipal _remote;
        private State _state;
        /// <summary>
        /// Built by ValidateSessionInfo and cleared by every state change through
        /// InvalidateSessionInfo.
        /// </summary>
        private AuthenticationSessionInfo _info;
        /// <summary>
        /// Holds the terminal as passed in, which may be a SerializationWrapper. _terminal below
        /// holds the unwrapped terminal used for disposition checks and protocol-type tests.
        /// </summary>
        private ISecurityProtocolTerminal _protocol;
        private ISecurityProtocolTerminal _terminal;
        private ISecurityPrincipal _interactor;

        /// <summary>
        /// Static counter shared by all contexts; each constructor takes the next value atomically
        /// for its trace label.
        /// </summary>
        private static int _seqseed;
        private int _sequence;

        private enum State
        {
            initial,
            processing,
            completed
        }

        protected abstract string DebugTag
        {
            get;
        }

        public ISecurityPrincipal Interactor
        {
            get { return _interactor; }
        }

        /// <summary>
        /// Becomes true only once AcquireOriginalPrincipalFromDelegation has set the interactor.
        /// </summary>
        public bool IsDelegated
        {
            get { return Interactor != null; }
        }

        public bool IsDevice
        {
            get;
            private set;
        }

        /// <summary>
        /// False while no protocol is set, because the null-conditional yields null, which never
        /// equals ready.
        /// </summary>
        public bool IsReady
        {
            get { return Protocol?.Disposition == SecurityProtocolDisposition.ready; }
        }

        public ISecurityPrincipal Local
        {
            get { return _local; }
        }

        protected ISecurityProtocolTerminal Protocol
        {
            get { return _terminal; }
        }

        public ISecurityPrincipal Remote
        {
            get { return GetRemotePrincipal(); }
        }

        public object Requestor
        {
            get { return _requestor; }
        }

        /// <summary>
        /// Read from the protocol's "Secret" result on every access; the cast throws if that result
        /// is not a Key.
        /// </summary>
        public Key Secret
        {
            get { return (Key)_protocol.GetResult("Secret"); }
        }

        /// <summary>
        /// Serializes Process, Complete and reads of SessionInfo, so state changes and the session
        /// info cache are not interleaved.
        /// </summary>
        readonly object _lockobj = new object();

        public AuthenticationContext(IServiceProvider sp, ISecurityPrincipal principal, object requestor)
        {
            _sp = sp;
            // A null principal throws before a sequence number is taken.
            _local = principal ?? throw new ArgumentNullException();
            _sequence = Interlocked.Increment(ref _seqseed);
            _requestor = requestor;

            Trace("constructor on ["+ sp + "] as ["+ principal + "].");
        }

        public bool Verbose
        {
            get { return ClassTrace.IsTraceEnabled(typeof(AuthenticationContextTraceFlag)); }
        }

        public override string ToString()
        {
            // Shows the sequence number and, once ready, the remote principal's name; before that
            // it shows the protocol disposition, or an empty string when there is no protocol.
            return DebugTag + "(" + 
                   Common.StringExtensions.ToSeparatorList(
                       new object[]
                       {
                           _sequence,
                           IsReady ? (Remote?.Name) : (Protocol?.Disposition.ToString() ?? "")
                       }, ", ") + ")";
        }

        protected void Trace(string message)
        {
            if (Verbose)
                Common.Log.Debug("[{0,-30}] {1}", this, message);
        }

        public byte[] Process(byte[] input)
        {
            byte[] output;

            lock (_lockobj)
            {
                // Process is allowed only in the processing state, so it throws after the context
                // has reached completed.
                if (_state != State.processing)
                    throw new InvalidOperationException("E2631-03: authentication context state.");

                // Null input means this side speaks first, so the protocol is started instead of
                // being given a message.
                if (input == null)
                {
                    output = Start();
                }
                else
                {
                    output = ProcessOverride(input);
                }

                // As soon as the exchange reaches ready, a session ID is derived from the secret
                // with no arbitrator; a later Complete overwrites it with the identifier it is
                // given.
                if (Protocol.Disposition == SecurityProtocolDisposition.ready)
                    SessionID = DeriveKey(null);
            }

            return output;
        }

        public byte[] DeriveKey(byte[] arbitrator)
        {
            // Goes to the local principal's key store and combines the protocol secret with the
            // optional arbitrator bytes; GetSymmetricKey makes the same call with a null
            // arbitrator.
            return _local.GetService<IKeyStoreSecret>().DeriveSessionKey(Secret, arbitrator);
        }



        public void Complete(byte[] sessionidentifier, object session, bool acceptdevice)
        {
            lock (_lockobj)
            {
                // A repeated Complete is logged and returns without changing anything.
                if (_state == State.completed)
                {
                    Log.Warning("W2396-16: [{0}] call to [Complete] ignored, already.", this);
                    return;
                }

                // Completing before the protocol is ready throws and leaves the session fields
                // unchanged.
                if (_state != State.processing || !IsReady)
                {
                    Log.Warning("W2396-17: [{0}] unexpected state {1}.", this, _state);
                    throw new InvalidOperationException("authentication context is not ready.");
                }

                SessionID = sessionidentifier;
                Session = session;
                IsDevice = acceptdevice;

                // SetState also drops the cached session info, so the next SessionInfo read picks
                // up the values set here.
                SetState(State.completed);
            }
        }

        public virtual object GetService(Type type)
        {
            object rc = null;

            // Returns the context itself for any type it can be assigned to; otherwise it tries
            // the protocol terminal, and returns null if neither matches.
            if (type.IsAssignableFrom(this.GetType()))
            {
                rc = this;
            }
            else
            {
                if (_protocol != null)
                {
                    // A SerializationWrapper is looked through, so callers receive the inner
                    // terminal's type.
                    var t = (_protocol as Serialization.SerializationWrapper)?.Terminal ?? _protocol;

                    if (type.IsAssignableFrom(t.GetType()))
                    {
                        rc = t;
                    }
                }
            }

            return rc;
        }

        public byte[] SessionID { get; private set; }
        public object Session { get; private set; }


        /// <summary>
        /// Gets the authentication session information
        /// </summary>
        /// <remarks>
        /// The authentication session information is valid for whole certified authenticated session see: <see cref="AuthenticationSessionInfo"/>.
        /// </remarks>
        public AuthenticationSessionInfo SessionInfo
        {
            // Built on the first read and reused until the next state change; a read before
            // completion captures whatever SessionID, Session and Remote hold at that moment.
            get
            {
                lock (_lockobj)
                {
                    return ValidateSessionInfo();
                }
            }
        }

        public byte[] GetSymmetricKey()
        {
            return _local.GetService<IKeyStoreSecret>().DeriveSessionKey(Secret, null);
        }

        protected void SetProtocol(ISecurityProtocolTerminal protocol)
        {
            // Only the first call is accepted; a second call throws because the state has already
            // left initial.
            if (_state == State.initial)
            {
                _protocol = protocol;
                // Unwrapping here lets IsReady and AcquireRemotePrincipal see the concrete
                // protocol type even when a SerializationWrapper is passed in.
                _terminal = (_protocol as Serialization.SerializationWrapper)?.Terminal ?? _protocol;

                // A protocol that is already ready skips the processing state entirely, so Process
                // can never be called on this context.
                if (_protocol.Disposition == SecurityProtocolDisposition.ready)
                    SetState(State.completed);
                else
                    SetState(State.processing);
            }
            else
                throw new InvalidOperationException("E2269-02: authentication protocol was already set.");
        }


        /// <summary>
        /// Starts the security protocol.
        /// </summary>
        protected virtual byte[] Start()
        {
            return (byte[])_protocol.Start();
        }

        /// <summary>
        /// Delegates processing of the message to the actual protocol object.
        /// </summary>
        protected virtual byte[] ProcessOverride(byte[] m)
        {
            return (byte[])_protocol.Process(m);
        }

        private AuthenticationSessionInfo ValidateSessionInfo()
        {
            // The field is copied to a local, so the method returns the instance it either found
            // or just built.
            var info = _info;

            if (info == null)
                _info = info = new AuthenticationSessionInfo()
                {
                    IsAuthenticated = true,
                    AuthenticationIdentification = SessionID,
                    AuthenticationSession = Session,
                    LocalIdentity = Local,
                    RemoteIdentity = Remote,
                    Context = this,
                };


            return info;
        }

        private void InvalidateSessionInfo()
        {
            _info = null;
        }

        private void SetState(State snew)
        {
            if (_state != snew)
            {
                _state = snew;

                // On entering completed, traces the session ID digest plus device and delegation
                // markers.
                if (_state == State.completed)
                    Trace("completed session " + DigestFormatter.To7String(SessionID) + (IsDevice ? " device" : null) + (IsDelegated ? " delegate " + Interactor?.Name.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) : null) + ".");

                InvalidateSessionInfo();
            }
        }

        private ISecurityPrincipal GetRemotePrincipal()
        {
            // Returns null until the protocol is ready; after that the first call acquires the
            // remote principal, and later calls return the cached one.
            return IsReady ? (_remote ?? (_remote = AcquireRemotePrincipal())) : null;
        }


        #region AUTHENTICATION DEPENDANT

        private ISecurityPrincipal AcquireRemotePrincipal()
        {
            ISecurityPrincipal remote;

            // For an ECA server, a non-null NameRequested sends the lookup through delegation
            // validation; otherwise the authenticated peer itself becomes the remote principal.
            if (Protocol is IECAProtocolServer)
            {
                var p = (IECAProtocolServer)Protocol;

                if (p.NameRequested != null)
                {
                    remote = AcquireOriginalPrincipalFromDelegation(p);
                }
                else
                {
                    remote = p.Remote;
                }

                (remote as IPrincipalValidationStatus)?.ValidateStatus();
            }
            else
            {
                // Any other protocol reports the remote principal through its "Remote" result.
                remote = (ISecurityPrincipal)Protocol.GetResult("Remote");
            }

            return remote;
        }

        private ISecurityPrincipal AcquireOriginalPrincipalFromDelegation(IECAProtocolServer server)
        {
            IDelegationCallback callback;

            // Delegation needs an IDelegationCallback from the service provider; without one,
            // acquiring the remote principal throws.
            if (_sp == null || !_sp.TryGetService(out callback))
                throw new NotSupportedException("E2269-05: authentication delegation was not supported in this context.");

            Trace("acquiring delegation parameters ...");

            // The authenticated peer becomes the interactor, which makes IsDelegated true from
            // here on.
            _interactor = server.Remote;

            // A missing OriginalCredential throws while this object is built, before the callback
            // is invoked.
            DelegationValidationParameters delegation = new DelegationValidationParameters()
            {
                Context = this,
                Interactor = _interactor,
                NameRequested = server.NameRequested,
                OriginalCredential = server.OriginalCredential ?? throw new ArgumentException("E2269-04: authentication delegation original credential was missing.")
            };

            Trace("invoke delegation validator ...");

            // The identity returned by the callback becomes the remote principal and is cached by
            // GetRemotePrincipal.
            return callback.GetOriginalIdentity(delegation);
        }

        #endregion
    }

    #region EXTEND

    /// <summary>
    /// Client side: its constructor installs an ECA client protocol for the local principal.
    /// </summary>
    internal class ClientAuthenticationContext : AuthenticationContext
    {
        protected override string DebugTag
        {
            get { return "CAC"; }
        }

        public ClientAuthenticationContext(IServiceProvider sp, 
                                           ISecurityPrincipal principal, 
                                           object requestor)
            : base(sp, principal, requestor)
        {
            SetProtocol(new ECAProtocolFactory().CreateClient(principal, 0L));
        }
    }

    /// <summary>
    /// Server side: installs either a new ECA server protocol or an existing terminal.
    /// </summary>
    internal class ServerAuthenticationContext : AuthenticationContext
    {
        protected override string DebugTag
        {
            get { return "SAC"; }
        }

        public ServerAuthenticationContext(IServiceProvider sp,
                                           ISecurityPrincipal principal, 
                                           object requestor)
            : base(sp, principal, requestor)
        {
            SetProtocol(new ECAProtocolFactory().CreateServer(principal));
        }

        /// <summary>
        /// Adopts an existing terminal, takes the local principal from its "Local" result and
        /// leaves the requestor null.
        /// </summary>
        public ServerAuthenticationContext(IServiceProvider sp,
                                           ISecurityProtocolTerminal protocol)
            : base(sp, (ISecurityPrincipal)protocol.GetResult("Local"), null)
        {
            SetProtocol(protocol);
        }
    }

    #endregion
}
