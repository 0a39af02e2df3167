/*
 * Shared state machine for ECAP endpoints. Start sends the first message that StartOverride
 * builds, and Process passes each incoming message to ProcessOverride in a subclass; both trace
 * the exchange and, when Verbose, log a failure before rethrowing it. Outgoing elements get a
 * numbered sequence element, are serialized with ProtectionSerializer and are wrapped by
 * Protection into a ProtectedElement. Validate unwraps incoming elements again, checks the remote
 * certificate and the implicit signature against the current State, and enforces in-order sequence
 * numbers. The state type, changed through SetState, picks the branch each helper takes, so
 * helpers must run in the order the states advance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Common;
using Security.ECAP.Elements;
using Security.ECAP.Implementation;
using Security.ECAP.Messages;
using Security.ECAP.States;
using Security.Exceptions;
using Security.Interfaces;
using Security.Interfaces.Certificates;
using Security.Interfaces.KeyStores;
using Security.Interfaces.Principals;

namespace Security.ECAP
{
    /// <summary>
    /// Represents base class for ecap endpoints.
    /// </summary>
    /// 
    [IncludeType(typeof(ECAPMessageExtensions))]
    abstract class ECAProtocolBase : Implementation.ECAProtocol0Z, ISecurityProtocolTerminal, IServiceProvider
    {
        #region fields

        /// <summary>
        /// Set only by SetRemote, from a certificate loaded while the state accepts certificates;
        /// Validate reads the peer public key from it.
        /// </summary>
        private ISecurityPrincipal
            _rp;

        /// <summary>
        /// Counter for ShouldAllowRetry; every call increments it and nothing here resets it.
        /// </summary>
        private int
            _retry;

        /// <summary>
        /// _outseq is the number the next CreateSequence hands out, and _inseq is the number
        /// ValidateSequence expects next; both start at zero.
        /// </summary>
        private long
            _outseq,
            _inseq;

        /// <summary>
        /// The next Process call with a null message returns this value once and clears it, instead
        /// of processing input.
        /// </summary>
        protected object
            _queuedresponse;

        #endregion
        #region properties (exposed)

        public override ISecurityPrincipal Local
        {
            get
            {
                // Resolved from SP on every read rather than cached.
                return SP.GetService<ISecurityPrincipal>();
            }
        }

        public override ISecurityPrincipal Remote
        {
            get { return _rp; }
        }

        public override object Identifier
        {
            get { return this; }
        }


        public override SecurityProtocolDisposition Disposition
        {
            // Type tests run in this order; an Interactive state that is neither
            // CanSetActivationCode nor CanSetPassword falls through, is traced and yields
            // unspecified, like any unknown state.
            get
            {
                if (State is Initial)
                {
                    return SecurityProtocolDisposition.initial;
                }

                if (State is Ready)
                {
                    return SecurityProtocolDisposition.ready;
                }

                if (State is Pending)
                {
                    return SecurityProtocolDisposition.pending;
                }


                if (State is Interactive)
                {
                    if (State is CanSetActivationCode)
                    {
                        return SecurityProtocolDisposition.activation;
                    }

                    if (State is CanSetPassword)
                    {
                        return SecurityProtocolDisposition.password;
                    }
                }

                Trace("state [" + State.GetType().Name + "] unknown disposition.");

                return SecurityProtocolDisposition.unspecified;
            }
        }

        /// <summary>
        /// Serializes the element collection inside each ProtectedElement; UnProtectElements casts
        /// its output to ElementCollection.
        /// </summary>
        public ISecurityProtocolSerializer
            ProtectionSerializer { get; set; }

        /// <summary>
        /// GetToBeSigned serializes each element separately with it and joins the bytes, so
        /// replacing it changes the data every signature covers.
        /// </summary>
        public ISecurityProtocolSerializer
            SignatureSerializer { get; set; }

        /// <summary>
        /// Elements kept by the last successful Validate: protected content unwrapped, certificates
        /// and the sequence element kept, implicit signatures and protection selectors left out.
        /// </summary>
        public IEnumerable<object> ValidatedElements { get; private set; }

        public override Key R1 { get; protected set; }

        public override Key R2 { get; protected set; }

        public sealed override Key Secret { get; protected set; }


        protected override long SequenceInput
        {
            get { return _inseq; }
        }

        protected override long SequenceOutput
        {
            get { return _outseq; }
        }

        /// <summary>
        /// GetService and Local resolve services through this provider.
        /// </summary>
        protected override IServiceProvider SP { get; }

        public sealed override byte[] Tweak { get; set; }

        #endregion
        #region initialize

        /// <summary>
        /// Installs separate BER serializer instances for protection and signing, plus the default
        /// tweak; all three have public setters, so they can be replaced after construction.
        /// </summary>
        protected
            ECAProtocolBase(IServiceProvider principal, ProtocolState initialstate)
            : base(initialstate)
        {
            SP = principal;

            ProtectionSerializer = new ECAPBERSerializer();

            SignatureSerializer = new ECAPBERSerializer();

            Tweak = ECAProtocolSettings.AuthenticationProtectionTweak;
        } 

        #endregion
        #region interface

        /// <summary>
        /// Failures are logged only when Verbose and are always rethrown unchanged.
        /// </summary>
        public override object Start()
        {
            try
            {
                var response = StartOverride();

                TraceSend(response);

                return response;
            }
            catch (Exception e)
            {
                if (Verbose)
                {
                    LogMessageExtensions.WithExceptionData(
                        LogMessageExtensions.WithHeader(
                            Log.CreateWarning().WithEventCode(this, nameof(Start)),
                            "[{0}] protocol error:\n{1}", GetType().Name, e.ToSummaryString()),
                        e).Submit();
                }
                throw;
            }
        }

        /// <summary>
        /// A null message with a queued response returns that response without tracing or
        /// processing; a null message with nothing queued still goes to ProcessOverride. A null
        /// result means there is nothing to send.
        /// </summary>
        public override object Process(object m)
        {
            if (WasDisposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }

            try
            {
                if (m == null
                    && _queuedresponse != null)
                {
                    m = _queuedresponse;

                    _queuedresponse = null;
                }
                else
                {
                    TraceReceive(m);

                    m = ProcessOverride(m);

                    if (m != null)
                    {
                        TraceSend(m);
                    }
                }
                return m;
            }
            catch (Exception e)
            {
                if (Verbose)
                {
                    Log.CreateWarning()
                        .WithEventCode(this, nameof(Process))
                        .WithHeader(
                            "E3561-09: ECAP protocol [" +
                            this +
                            "] error:\n" + e.ToSummaryString())
                        .WithExceptionData(e)
                        .Submit();
                }
                throw;
            }
        }

        /// <summary>
        /// Finds a field or property named key by reflection. It starts at the runtime type and
        /// walks up the base types, at each level matching only members declared on that type, and
        /// stops at ECAProtocolBase. For example, "S2" on an ECAProtocolClient is found on the
        /// first type checked; a name found nowhere throws, and the message names ECAProtocolBase
        /// because t has stopped there.
        /// </summary>
        public override object GetResult(string key)
        {
            FieldOrPropertyMember
                m = null;

            var
                t = GetType();

            while (true)
            {
                m = t.GetDataMembers()
                    .Where(m => m.Name == key)
                    .Where(m => m.Info.DeclaringType == t)
                    .FirstOrDefault();

                if (m != null
                    || t == typeof(ECAProtocolBase))
                {
                    break;
                }

                t = t.BaseType;
            }

            if (m == null)
            {
                throw new ArgumentException("E2532-01: protocol [" + t.Name + "] does not support result " + key.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + ".");
            }

            return m.GetValue(this);
        }

        #endregion
        #region protected

        /// <summary>
        /// The default for endpoints that only respond; a subclass that can initiate overrides
        /// this.
        /// </summary>
        protected virtual object StartOverride()
        {
            throw new InvalidOperationException(
                "E2765-11: ECAP protocol [" + GetType().Name + "] does not support the initator role.");
        }

        /// <summary>
        /// Fallback for any message a subclass did not handle, so it always throws. For a remote
        /// Error or Status it quotes the first SecurityReason, or nothing if there is none;
        /// otherwise it quotes the message and the state.
        /// </summary>
        protected virtual object ProcessOverride(object m)
        {
            var
                s = "E2042-11: security protocol [" + GetType().Name + "] error";

            SecurityReason
                r;

            if (m is Error error)
            {
                r = error.Elements.OfType<SecurityReason>()
                    .FirstOrDefault();

                s += ": remote error [" + r + "].";
            }
            else if (m is Status status)
            {
                r = status.Elements.OfType<SecurityReason>()
                    .FirstOrDefault();

                s += ": remote status [" + r + "].";
            }
            else
            {
                s += ": failed to process [" + m + "] in state [" + State + "].";
            }

            throw new SecurityProtocolException(s);
        }

        #endregion
        #region statics

        /// <summary>
        /// Returns SP itself when the requested type is assignable from SP's runtime type, for
        /// example IServiceProvider; otherwise it asks SP.
        /// </summary>
        public object GetService(Type type)
        {
            if (type.IsAssignableFrom(SP.GetType()))
            {
                return SP;
            }
            else
            {
                return SP.GetService(type);
            }
        }

        /// <summary>
        /// The post-increment counts every call, so the first three calls (counter 0, 1, 2) return
        /// true and every later call returns false.
        /// </summary>
        protected bool ShouldAllowRetry()
        {
            return _retry++ < 3;
        }


        protected Key GetCertificatePrivateKey()
        {
            // Goes through GetService, so SP can itself supply ICertificateKey.
            return this.GetService<ICertificateKey>().GetKey();
        }

        #endregion
        #region private

        /// <summary>
        /// Lazy: each ProtectedElement is replaced in place by its decrypted elements, and all
        /// other elements pass through in order.
        /// </summary>
        private IEnumerable<object> ReadElements(IEnumerable<object> c)
        {
            foreach (var e in c)
            {
                if (e is ProtectedElement element)
                {
                    foreach (var z in UnProtectElements(element))
                    {
                        yield return z;
                    }
                }
                else
                {
                    yield return e;
                }
            }
        }

        /// <summary>
        /// In an AcceptCertificate state the encoded certificate becomes the remote principal; in
        /// AllowCertificate the element is tolerated without being loaded; any other state throws.
        /// </summary>
        protected void ValidateRemoteCertificate(CertificateElement cert)
        {
            if (State is AcceptCertificate)
            {
                var r = this.GetService<IPrincipalCertificates>()
                    .LoadCertificate(cert.EncodedCertificate, this);

                SetRemote(r);
            }
            else if (!(State is AllowCertificate))
            {
                throw new SecurityProtocolException(
                    "certificate element is not allowed in " + State + ".");
            }
        }

        /// <summary>
        /// Only ClientStarted and ServerProcessResponse may record a peer; the peer-set state it
        /// moves to is the one Validate needs in order to check the implicit signature.
        /// </summary>
        void SetRemote(ISecurityPrincipal remote)
        {
            if (State is ClientStarted)
            {
                _rp = remote;

                SetState(new ClientPeerSet());
            }
            else if (State is ServerProcessResponse)
            {
                _rp = remote;

                SetState(new ServerPeerSet());
            }
            else
            {
                throw new InvalidOperationException();
            }
        }


        /// <summary>
        /// All elements go into one ElementCollection, which is serialized and then enciphered;
        /// UnProtectElements reverses both steps.
        /// </summary>
        protected Element ProtectElements(IEnumerable<object> c)
        {
            Trace("protect " + c.Select(e => e.GetType().Name.SQLIDQuote()).ToSeparatorList() + " ...");

            var u = new ElementCollection();

            u.Elements.AddRange(c);

            var b = ProtectionSerializer.Serialize(u);

            var p = Protection.Protect(b);

            return new ProtectedElement() { EncipheredContent = p };
        }

        /// <summary>
        /// The cast throws if the decrypted payload does not deserialize to an ElementCollection.
        /// </summary>
        protected IEnumerable<object> UnProtectElements(ProtectedElement c)
        {
            var
                b = Protection.UnProtect(c.EncipheredContent);

            var
                u = (ElementCollection)ProtectionSerializer.Deserialize(b);

            return u.Elements;
        }


        /// <summary>
        /// Signs the joined per-element serialization of c with the certificate private key. The
        /// state picks the call: ServerCommitmentOK creates a challenge, ClientResponsePrepare
        /// creates a response that also binds s2, and any other state throws.
        /// </summary>
        protected byte[] SignElements(Key r1, IEnumerable<object> c, Key r2, byte[] s2 = null)
        {
            Trace("sign " + c.Select(e => e.GetType().Name.SQLIDQuote()).ToSeparatorList() + " ...");

            var
                key = GetCertificatePrivateKey();

            if (key == null)
            {
                throw new PrivateKeyRequiredException("E2197-15: ECAP private key required.", null);
            }

            var
                a2 = this.GetService<IAP2>();

            var
                m = GetToBeSigned(c);

            byte[]
                s;

            if (State is ServerCommitmentOK)
            {
                s = a2.CreateChallenge(r1, key, m, r2);
            }
            else if (State is ClientResponsePrepare)
            {
                s = a2.CreateResponse(r1, r2, key, m, s2);
            }
            else
            {
                throw new InvalidOperationException(
                    "E2197-16: ECAP unable to sign in state [" + State + "].");
            }

            return s;
        }

        /// <summary>
        /// Elements are handled in order, with protected ones unwrapped. Elements accepted before
        /// an implicit signature form the data that signature covers, so they must come before it,
        /// and a passing check advances the state. Returns the verified signature bytes, or null if
        /// there was none.
        /// </summary>
        protected byte[] Validate(IEnumerable<object> elements, byte[] s2 = null)
        {
            var
                v = new List<object>();

            byte[]
                s = null;

            SequenceElement
                z = null;

            foreach (var e in ReadElements(elements))
            {
                // Checked before each element, so it also rejects elements that follow a state
                // change made earlier in this loop.
                if (State is NoItemsAfter)
                {
                    throw new SecurityProtocolException(
                        "E2071-01: ECAP unexpected element after implicit signature.");
                }

                // Only one sequence element is kept for the check after the loop; it still falls
                // through below and is added to v.
                if (e is SequenceElement element)
                {
                    if (z != null)
                    {
                        throw new SecurityProtocolException(
                            "E2071-02: ECAP multiple sequence elements.");
                    }

                    z = element;
                }

                if (e is ImplicitSignature signature)
                {
                    //0. sign all
                    var m = GetToBeSigned(v);

                    var n = signature.RawData;

                    //1. check implicit signature
                    if (State is ClientPeerSet)
                    {
                        var
                            p = _rp.GetPublicKey();

                        if (!this.GetService<IAP2>()
                            .VerifyChallenge(R1, R2, p, m, n))
                        {
                            throw new Exception(
                                "TODO: unexpected exception, expected [VerifyChallenge] to throw.");
                        }

                        s = n;

                        Trace("implicit signature on CHALLENGE is OK.");

                        SetState(new ClientPeerChallengeOK());
                    }
                    else if (State is ServerPeerSet)
                    {
                        var p = _rp.GetPublicKey();

                        // Also binds s2, the signature passed in by the caller.
                        this.GetService<IAP2>()
                            .VerifyResponse(R1, R2, p, m, s2, n);

                        s = n;

                        Trace("implicit signature on RESPONSE is OK.");

                        SetState(new ServerPeerResponseOK());
                    }
                    else
                    {
                        throw new SecurityProtocolException(
                            "E2071-03: ECAP implict signature cannot be processed in state [" + State + "].");
                    }
                }
                else if (e is CertificateElement c)
                {
                    ValidateRemoteCertificate(c);

                    v.Add(e);
                }
                else if (e is ProtectionSelectorElement p)
                {
                    // A server in ServerStarted applies the selector here. In ClientStarted it is
                    // skipped because ProcessChallenge has already applied the top-level selectors
                    // of the challenge. Any other state throws.
                    if (State is ServerStarted)
                    {
                        ProcessProtectionSelector(p);
                    }
                    else if (!(State is ClientStarted))
                    {
                        throw new SecurityProtocolException(
                            "R3231-16: ECAP instance [" + this + "] selector was not accepted in state [" + State + "].");
                    }
                }
                else
                {
                    v.Add(e);
                }
            }

            // The initial commit must carry no sequence element; number 0 is assumed so that
            // ValidateSequence sees the first expected value.
            if (State is ServerStarted)
            {
                if (z == null)
                {
                    z = new SequenceElement() { Number = 0 };
                }
                else
                {
                    throw new SecurityProtocolException(
                        "E2071-04: ECAP sequence number unexpected on initial commit.");
                }
            }

            // The sequence is checked only in an AcceptValidation state. Still being in
            // ServerProcessResponse means no certificate moved the state on; any other state
            // except ClientTicketProcess means no signature was seen.
            if (State is AcceptValidation)
            {
                ValidateSequence(z);
            }
            else if (State is ServerProcessResponse)
            {
                throw new SecurityProtocolException(
                    "E2071-05: ECAP missing peer certificate in RESPONSE message.");
            }
            else if (!(State is ClientTicketProcess))
            {
                throw new SecurityProtocolException(
                    "E2071-06: ECAP missing implicit signature in state [" + State + "].");
            }

            // Set only when validation succeeds; after a throw the previous value remains.
            ValidatedElements = v;

            return s;
        }

        /// <summary>
        /// The number must equal _inseq exactly before _inseq advances. With _inseq at 1, a
        /// sequence of 1 passes and sets it to 2, while 0 or 2 throws.
        /// </summary>
        private void ValidateSequence(SequenceElement sequence)
        {
            if (sequence == null)
            {
                throw new SecurityProtocolException(
                    "E2641-13: sequence number missing in state " + State + ".");
            }
            if (sequence.Number != _inseq)
            {
                throw new SecurityProtocolException(
                    "E2641-14: sequence out of order.");
            }
            _inseq++;
        }

        /// <summary>
        /// Element order matters: reordering the elements changes the bytes that get signed.
        /// </summary>
        private byte[] GetToBeSigned(IEnumerable<object> c)
        {
            var b = new System.IO.MemoryStream();

            foreach (var s in c)
            {
                b.Write(SignatureSerializer.Serialize(s));
            }

            return b.ToArray();
        }


        /// <summary>
        /// The message's only element is a ProtectedElement holding a fresh sequence element
        /// followed by the given elements. The type needs a public parameterless constructor and
        /// must derive from Message, or creation or the cast fails.
        /// </summary>
        protected Message Construct(Type type, params object[] elements)
        {
            var
                t = new List<object>();

            t.Add(CreateSequence());

            t.AddRange(elements);

            var
                m = (Message)Activator.CreateInstance(type);

            m.Elements.Add(ProtectElements(t));

            return m;
        }


        /// <summary>
        /// Each call uses up the next outgoing number: starting from 0, successive calls yield 0,
        /// 1, 2.
        /// </summary>
        protected SequenceElement CreateSequence()
        {
            var e = new SequenceElement();

            e.Number = _outseq;

            _outseq++;

            return e;
        }

        /// <summary>
        /// Unlike Construct, the reason is carried unprotected and without a sequence number, which
        /// is where ProcessOverride on the receiving side reads it.
        /// </summary>
        protected Error CreateError(SecurityReason reason)
        {
            return new Error() { Elements = { reason } };
        }

        protected Status CreateStatus(SecurityReason reason)
        {
            return new Status() { Elements = { reason } };
        }

        #endregion
    }
}
