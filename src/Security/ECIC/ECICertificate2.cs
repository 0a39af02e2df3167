#nullable enable

namespace Security.ECIC
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Common;
    using Exceptions;

    using Security.Diagnostics;
    using Security.ECIC.Elements;
    using Security.ECIC.State;
    using Security.Interfaces;
    using Security.Interfaces.Certificates;
    using Security.Interfaces.KeyStores;
    using Security.Methods;
    using Security.Methods.Signature;
    using Security.Serialization;

    using BER = global::Serialization.BER;

    /// <summary>
    /// Base of the certificate lifecycle states. The certificate tests its state with type
    /// patterns, so which operations are allowed depends on the types a state class derives from or
    /// implements.
    /// </summary>
    public abstract class CertificateState
    {
        protected CertificateState()
        {
        }
    }


    /// <summary>
    /// Certificate built from a chain of ImplicitCertificate entries. Every operation is gated by
    /// the current state object, and Load, Issue, AddChainEntry, ReceiveCertificate, Accept and
    /// Validate each move it to a new state.
    /// </summary>
    internal class ECICertificate2 : IECICertificateTemplate
    {
        private CertificateState? _state;
        public event ValidationEventHandler? Validation;
        /// <summary>
        /// Index 0 is the root, or the only entry of a self-signed certificate, and the last entry
        /// is the leaf; Validate, Accept and UPN all rely on that order.
        /// </summary>
        private readonly List<ImplicitCertificate> _chain=new();
        private CertificateState? State => _state;

        /// <summary>
        /// hex string of the certificate's public key identifier.
        /// </summary>
        public string CertHashString => ValidateKeyAvailable().ID.ToHex(0, int.MaxValue);

        /// <summary>
        /// null.
        /// </summary>
        public object? NativeObject => null;

        public object Algorithm => new ECICSignatureMethod();

        /// <summary>
        /// the cryptogram serialier used for encoding/decoding.
        /// </summary>
        protected ISecurityProtocolSerializer Serializer { get; set; }

        /// <summary>
        /// a secondary cryptogram serializer to derive the binding data.
        /// </summary>
        protected ISecurityProtocolSerializer BindingDataSerializer { get; set; }

        /// <summary>
        /// the certificate chain.
        /// </summary>
        public IEnumerable<ImplicitCertificate> Chain => _chain;

        public int ChainLength => _chain.Count;

        public CertificateDisposition Disposition
        {
            get
            {
                // Matched by type, so a state deriving from CertificateReady or
                // CertificateAcceptPending reports the same disposition; any other state logs a
                // warning and yields unspecified.
                switch (State)
                {
                    case CertificateReady:
                        return CertificateDisposition.ready;

                    case CertificateAcceptPending:
                        return CertificateDisposition.accept;

                    default:
                        Log.Warning("W2438-18: certificate state " + State + " -> disposition unspecified.");
                        return CertificateDisposition.unspecified;
                }
            }
        }

        /// <summary>
        /// Last() throws InvalidOperationException on an empty chain, e.g. a new certificate before
        /// Issue or Load.
        /// </summary>
        public string? UPN => Chain.Last().UPN;

        /// <summary>
        /// True only while the state matches CertificateReady.
        /// </summary>
        public bool IsValid => Disposition == CertificateDisposition.ready;

        /// <summary>
        /// Throws until the state exposes the public key; see ValidateKeyAvailable.
        /// </summary>
        public string KeyID => ValidateKeyAvailable().ID.ToBase32();

        /// <summary>
        /// A single entry is treated as self-signed throughout Validate and Accept.
        /// </summary>
        public bool IsSelfSigned => _chain.Count == 1;

        /// <summary>
        /// Reads KeyID, so it throws in the same states that KeyID does.
        /// </summary>
        public string? QualifiedName => UPN + "/" + KeyID;

        /// <summary>
        /// cryptography kind or type.
        /// </summary>
        public object Kind => new EcicP256Sha256CertificateMethod();

        /// <summary>
        /// call to construct new certificate.
        /// </summary>
        public ECICertificate2()
        {
            // Both properties refer to the same serializer instance.
            Serializer = BindingDataSerializer = new ECICBERSerializer();
            // A new certificate starts in CertificateInitial, the only state in which Load is
            // allowed.
            SetState(new CertificateInitial());
        }

        public bool ShowValidationStatus =>
            ClassTrace.IsTraceEnabled(typeof(ValidationStatusTraceFlag));

        public bool ShowWarnings =>
            ClassTrace.IsTraceEnabled(typeof(EcicCertificateWarningsTraceFlag));

        /// <summary>
        /// log a debug message of this certificate.
        /// </summary>
        [System.Diagnostics.Conditional("VERBOSE")]
        void Trace(string format, params object[] args)
        {
            // Conditional("VERBOSE"): unless that symbol is defined, calls to Trace and the
            // evaluation of their arguments are removed at compile time.
            Log.Debug("[ECICertificate2] " + format, args);
        }

        void Warning(string message)
        {
            Log.CreateWarning().WithHeader(message).Submit();
        }

        /// <summary>
        /// get only the key.
        /// </summary>
        public Key GetKey()
        {
            return ValidateKeyAvailable();
        }

        public byte[] GetEncodedCertificate()
        {
            // Encodes the full chain, Accept signatures included, unlike the binding data that
            // signatures are computed over.
            return Serializer.Serialize(GetBody());
        }

        public byte[] GetBytes()
        {
            return GetEncodedCertificate();
        }

        public object GetBody()
        {
            var me = new CertificateBody();
            me.Method = new EcicP256Sha256CertificateMethod();
            // The list is new, but its entries are the same objects this certificate holds.
            me.Chain = Chain.ToList();
            return me;
        }

        public Key[] GetChainKeys()
        {
            ValidateKeyAvailable();
            // Returns the internal array, not a copy; changes made by the caller affect later
            // GetKey results.
            return _keys!;
        }

        /// <summary>
        /// Set only by ValidationCompleted, i.e. after a Validate whose leaf entry carries an
        /// Accept signature.
        /// </summary>
        private Key[]? _keys;

        /// <summary>
        /// validate the chain, return all keys in the chain.
        /// </summary>
        public Key[] Validate(IServiceProvider sp)
        {
            // the key store provider is used for validating ECIC and loading
            // keys into keystore as we load them along the way.
            var p = sp.GetService<IECIC>();

            // return the keys in the chain.
            var keys = new Key[_chain.Count];

            // continue validating the chain, 
            bool acceptEntryDone = false;

            // iterate through the chained entries.
            for (int i = 0; i < _chain.Count; i++)
            {
                // get the next entry in the chain.
                var entry = _chain[i];

                // is this the last entry in the chain.
                bool lastEntry = (i + 1 == _chain.Count);

                // if the last entry is accepted, we can complete the validation
                // since the result was already seen.
                acceptEntryDone = lastEntry && entry.Accept != null;

                // is this an entry in the chain with an [accept] entry?  indicate this
                // as a warning.  after validating the root entry, these entries
                // are removed.
                if (i + 1 < _chain.Count && entry.Accept != null && ClassTrace.IsTraceEnabled(typeof(SpuriousCertificateAcceptTraceFlag)))
                {
                    // acceptEntryDone is overwritten on every pass, so only the leaf's Accept
                    // decides the outcome. An Accept on a parent is reported here only when the
                    // trace flag is on, and it is still verified below.
                    Log.Warning("spurious accept entry on level {0}, not needed.", i);
                }

                // given the previous key, which defaults to null,  
                // load the public key for the new entry.
                //
                if (i == 0)
                {
                    // for the first i in the chain, the public key is provided
                    // in the certificate as the [gamma] value, and is unconstrained.
                    if (_chain.Count == 1)
                    {
                        // when there is only one certificate in the chain, the certificate
                        // is limited in it's use, and is typically used for client/service communication.
                        keys[i] = ValidateSelfSigned(sp, entry);
                    }
                    else
                    {
                        // otherwise, the root anchor is true.
                        keys[i] = ValidateRootEntry(sp, entry);
                    }
                }
                else
                {
                    // given the parent, which issued this; as constrained to the entry to be validated;
                    // subject to the annonymous identity of the encoded key transported in the entry.
                    keys[i] = p.LoadCertificate(keys[i - 1], entry.Gamma!, EncodeBindingData(entry, ConstraintSigners.Issuer)!);
                }


                // if the entry has an [Accept] signature, validate this signature, first.
                // the accept signature is validated before the constraints because the
                // constraints may interact with the certificate more fully, causing
                // side effects.
                if (entry.Accept != null)
                {
                    // Each keys[i] is derived from keys[i - 1], so entries must be processed in
                    // chain order. This check runs before any constraint handler, and a failure
                    // throws and leaves later entries unchecked.
                    ValidateAcceptEntry(p, keys[i], entry);
                }

                // with the capturing key and the entry, validate the users constraints;
                // constraints may control things like class, service end points, validity
                // dates and so on.
                ValidateConstraints(p, keys[i], entry);
            }
            // 
            // if one of the entries has already the [accepted] signature
            // in the chain, we've seen this before, then "accept" it.
            // 
            if (acceptEntryDone)
            {
                // This is the only path that stores the keys used by GetKey and GetChainKeys.
                ValidationCompleted(keys, sp);
                SetState(new CertificateValidated());
            }

            // already pending accept, the state stays.
            else if (State is CertificateAcceptPending)
            {
            }

            // on the other hand, if there was no accept signature in the chain,
            // place the certificate to [accept pending] which allows for upgrading
            // chain using [Accept] signatures.  we lazily don't check this
            // until we did the validation first to ensure that the chain is
            // formed properly and there is no key errors etc.
            //
            else if (State is CertificateReceived)
            {
                // A received chain without a leaf Accept waits for Accept to add one.
                SetState(new CertificateAcceptPending());
            }
            else
            {
                // Any other state, such as Loaded or Issued, also becomes AcceptPending, with a
                // warning.
                Log.Warning("certificate has no final accept in state [" + State + "], make pending.");
                SetState(new CertificateAcceptPending());
            }

            // return for inspection.
            return keys;
        }

        /// <exception cref="SecurityProtocolException"></exception>
        public void AddChainEntry(ImplicitCertificate entry)
        {
            // The state must match CanAddChainEntry. Issue relies on CertificateIssueing passing
            // this test; that state becomes CertificateIssued, and any other allowed state becomes
            // AcceptPending.
            if (State is CanAddChainEntry)
            {
                _chain.Add(entry);

                if (State is CertificateIssueing)
                {
                    SetState(new CertificateIssued());
                }
                else
                {
                    SetState(new CertificateAcceptPending());
                }
            }
            else
            {
                // Nothing is added when the state refuses the entry.
                throw new SecurityProtocolException($"U3506-20: unable to add entry in state {State}.");
            }
        }

        /// <summary>
        /// issue the certificate to the receiver.
        /// </summary>
        /// <param name="cckey">the root public key.</param>
        /// <param name="cakey">the certificate issuers private key.</param>
        /// <exception cref="SecurityProtocolException"></exception>
        public void Issue(IServiceProvider sp,string sn, Key cckey, IEnumerable<Constraint> cns, Key cakey, out byte[] s)
        {
            // Checked before anything else, so on failure the state is unchanged.
            if (!(State is CanIssueCertificate))
            {
                // for now chain entries cannot be added.
                throw new SecurityProtocolException("U3506-21: unabled to [Issue] in state [" + State.GetType().Name + "].");
            }

            // AddChainEntry at the end turns this into CertificateIssued. If BeginCertificate or
            // IssueCertificate throws, the certificate stays in CertificateIssueing.
            SetState(new CertificateIssueing());

            var p = sp.GetService<IECIC>();

            // PNt's raw data becomes the entry's Gamma; PNu goes, with the issuer key, to
            // IssueCertificate.
            p.BeginCertificate(cckey, out Key PNt, out Key PNu);

            // create a chain entry.
            var entry = new ImplicitCertificate
            {
                UPN = sn,
                Gamma = PNt.RawData,
            };

            // if constraints are defined, add them to the flow through.
            if (cns != null)
            {
                // A null cns gives an entry with no constraints.
                entry.Constraints.AddRange(cns);
            }

            // normally the entire certificate is hashed as the base for 
            // public/private signature key pair derivations.
            var hashing = EncodeBindingData(entry, ConstraintSigners.Issuer);

            // Signs the Issuer binding data computed above. If the entry's UPN, Gamma or
            // issuer-selected constraints change afterwards, ReceiveCertificate encodes different
            // bytes.
            s = p.IssueCertificate(hashing, PNu, cakey);

            // update the chain.
            AddChainEntry(entry);
        }

        /// <summary>
        /// receive a certificate entry, from the issuer.  this entry will then
        /// be complete and ready to accept.
        /// </summary>
        public Key ReceiveCertificate(IServiceProvider sp, Key cckey, byte[] s)
        {
            // Needs at least a parent and the entry being received, so a self-signed chain cannot
            // receive. The current state is not tested here.
            if (_chain.Count < 2)
            {
                throw new Exception("cannot receive chain now.");
            }

            // current entry being received is the last.
            var entry = _chain.Last();

            // get the keystore.
            var p = sp.GetService<IECIC>();

            // Must reproduce the Issuer binding data the issuer signed in Issue.
            var hashing = EncodeBindingData(entry, ConstraintSigners.Issuer);

            var key = p.ReceiveCertificate(hashing, cckey, s);

            // set state to receive loaded.
            SetState(new CertificateReceived());

            return key;
        }

        /// <summary>
        /// accept (or self-sign) the certificate.
        /// </summary>
        /// <exception cref="SecurityProtocolException"></exception>
        public ICertificate Accept(IServiceProvider sp, Key privatekey)
        {
            var p = sp.GetService<IECIC>();

            // The state must match CanAcceptCertificate; any other state throws without touching
            // the chain.
            if (State is CanAcceptCertificate)
            {
                var entry = _chain.Last();
                // Only constraints whose flags overlap Acceptor are included, and Accept is
                // excluded, so an earlier Accept value does not change these bytes.
                var acceptdata = EncodeBindingData(entry, ConstraintSigners.Acceptor);

                // the certificate has exactly one entry, this is self-signed.
                if (_chain.Count == 1)
                {
                    // Runs a full Validate first, which can change the state. It throws unless the
                    // key's ID equals the derived leaf key's ID and the key has a private part.
                    ValidateAcceptKey(sp, entry, privatekey);
                    entry.Accept = p.AcceptCertificate(acceptdata, privatekey);
                }

                // for other certificates, the leaf entry is accepted with the private key
                // of the leaf, and the [accept] entries of the parents are cleared.
                else
                {
                    // Here a null key throws ArgumentNullException; in the self-signed branch it
                    // reaches ValidateAcceptKey and throws ArgumentException after Validate has
                    // run.
                    if (privatekey == null)
                    {
                        // the private key used for signing for multi-level certificate must be specified.
                        throw new ArgumentNullException("private key required for accept.");
                    }
                    ValidateAcceptKey(sp, entry, privatekey);
                    entry.Accept = p.AcceptCertificate(acceptdata, privatekey);
                    // Only the leaf keeps an Accept, so Validate treats the leaf's signature as
                    // the one that completes the chain.
                    ClearParentAcceptEntries();
                }

                // accepted.
                SetState(new CertificateAccepted());

                // allow chaining.
                return this;
            }
            else
            {
                throw new SecurityProtocolException($"unable to accept in state {State}.");
            }
        }

        public object? GetService(Type stype)
        {
            // Returns this certificate for any type it is assignable to, such as its interfaces or
            // object; otherwise null.
            if (stype.IsAssignableFrom(GetType()))
            {
                return this;
            }
            else
            {
                return null;
            }
        }


        /// <summary>
        /// load an encoded certificate.
        /// </summary>
        /// <exception cref="InvalidOperationException"></exception>
        public void Load(byte[] bytes)
        {
            // Only a fresh certificate may load, so decoded entries are never appended to an
            // existing chain.
            if (State is not CertificateInitial)
            {
                throw new InvalidOperationException("E3506-23: cannot load in current state.");
            }

            // If deserializing throws or yields another type, the state stays CertificateLoading
            // and any later Load is refused.
            SetState(new CertificateLoading());

            var body = Serializer.Deserialize(bytes) as CertificateBody;
            if (body != null)
            {
                // Entries are taken as decoded, without validation; keys become available only
                // after Validate.
                _chain.AddRange(body.Chain);
                SetState(new CertificateLoaded());
            }
            else
            {
                throw new ArgumentException("E3506-22: certificate is not a [CertificateBody].");
            }
        }

        /// <summary>
        /// given the root entry, validate the root entry.
        /// </summary>
        /// <exception cref="CertificateTrustException"></exception>
        Key ValidateRootEntry(IServiceProvider sp, ImplicitCertificate entry)
        {
            // is the root certificate presented?
            var k = 
                sp.GetService<IKeyStoreLoad>()
                .LoadKey(entry.Gamma!);

            // Trust is enforced only when the service provider supplies
            // ICertificateRootTrustProvider. Without it the root key is returned, and at most a
            // warning is logged.
            if (sp.TryGetService(out ICertificateRootTrustProvider? trustp))
            {
                if (!trustp.IsValidRootKey(k))
                {
                    string msg = "W5254-24: root key " + k.ID.ToBase32() + " is not trusted by [" + sp + "].";
                    if (ShowValidationStatus)
                    {
                        Log.CreateWarning()
                            .WithEventCode(this, "ValidateRootEntry")
                            .WithHeader(msg)
                            .WithFormattedData(k)
                            .Submit();
                    }
                    // Thrown whether or not the warning was logged.
                    throw new CertificateTrustException(msg);
                }
            }
            else if (ShowValidationStatus)
            {
                Log.CreateWarning()
                    .WithEventCode(this, "ValidateRootEntry")
                    .WithHeader("W5254-25: root key " + k.ID.ToBase32() + " was not validated by [" + sp + "].")
                    .Submit();
            }
            return k;
        }

        /// <summary>
        /// Same as ValidateRootEntry but asks IsValidSelfSignedKey; used only for a chain of
        /// exactly one entry.
        /// </summary>
        Key ValidateSelfSigned(IServiceProvider sp, ImplicitCertificate entry)
        {
            // is the root certificate presented?
            var k =
                sp.GetService<IKeyStoreLoad>()
                .LoadKey(entry.Gamma!);

            if (sp.TryGetService(out ICertificateRootTrustProvider? trustp))
            {
                if (!trustp.IsValidSelfSignedKey(k))
                {
                    if (ShowValidationStatus)
                    {
                        Log.CreateWarning()
                            .WithEventCode(this, "ValidateSelfSigned")
                            .WithHeader("root key {0} is not trusted by [{1}].", k.ID.ToBase32(), sp)
                            .Submit();
                    }
                    throw new CertificateTrustException("root key " + k.ID.ToBase32() + " is not trusted by [" + sp + "].");
                }
            }
            else if (ShowValidationStatus)
            {
                Log.CreateWarning()
                    .WithEventCode(this, "ValidateSelfSigned")
                    .WithHeader("TODO: root key {0} was not validated by [{1}], interface is not provided.", k.ID.ToBase32(), sp)
                    .Submit();
            }
            return k;
        }

        /// <summary>
        /// validate the [accept] signature of the entry.
        /// </summary>
        /// <exception cref="SecurityProtocolException"></exception>
        void ValidateAcceptEntry(IECIC p, Key key, ImplicitCertificate entry)
        {
            // Rebuilds the Acceptor binding data, which excludes Accept, so the check runs over
            // the same bytes that Accept signed.
            var hashing = EncodeBindingData(entry, ConstraintSigners.Acceptor);

            // validate the acceptance entry with the public key of the provided constraint.
            if (!p.VerifySignature(hashing!, key, entry.Accept!))
            {
                // The state records the failed signature before the throw, and it is not reset
                // afterwards.
                SetState(new CertificateAcceptSignatureInvalid());
                throw new SecurityProtocolException("accept signature is invalid.");
            }
        }

        private void ValidateConstraints(IECIC p, Key key, ImplicitCertificate entry)
        {
            var e = new ECICValidationEventArgs();
            e.Code = ValidationEventCode.BeforeConstraints;
            e.Key = key;
            e.Constraints = entry.Constraints;
            // Handlers run before any constraint is checked and see the entry's own list.
            TriggerValidationEvent(e);

            IEnumerable<Constraint> list;
            // With Handled set, Reject throws; otherwise the handler's list is validated instead.
            // If that list is null, the loop below throws.
            if (e.Handled)
            {
                if (e.Reject)
                {
                    throw new SecurityProtocolException("handler rejected event " + e.Code + ".");
                }
                list = e.Constraints!;
            }
            else
            {
                list = entry.Constraints;
            }

            // handle based on constraint.
            foreach (var constraint in list)
            {
                if (constraint is ValidityPeriodConstraint)
                {
                    ValidateValidityPeriodConstraint((ValidityPeriodConstraint)constraint);
                }
                else if (constraint is LegacyFormatConstraint)
                {
                    // ensure that this is the only constraint.
                    if (list.Count() > 1)
                    {
                        // Counted on the list actually validated, so a handler may change the
                        // outcome.
                        throw new Exception("E2198-02: constraint [LegacyFormatConstraint] must be the only constraint.");
                    }
                }
                else if (constraint is ServiceEndPointConstraint)
                {
                    ValidateServiceEndPoint((ServiceEndPointConstraint)constraint);
                }
                else if (constraint is ClassConstraint)
                {
                    ValidateClass((ClassConstraint)constraint);
                }
                else
                {
                    // Unhandled types, including ExternalConstraint and NoticeConstraint, pass; a
                    // warning is logged only when the trace flag is on.
                    if (ShowWarnings)
                    {
                        Warning("W2198-01: ECIC no method to validate [" + constraint + "].");
                    }
                }
            }
        }

        /// <exception cref="ArgumentException"></exception>
        void ValidateClass(ClassConstraint cn)
        {
            // we will check that we know the class identifier; eventually
            // we may want to allow this to be dynamically provided via
            // some sub-delegate.
            switch (cn.ClassIdentifier)
            {
                // Only these two identifiers pass. The match is case-sensitive, and a null
                // identifier reaches the default case and throws.
                case "device":
                case "primary":
                    return;
                default:
                    throw new ArgumentException("E2198-04: ECIC class " + cn.ClassIdentifier + " not supported.");
            }
        }

        void ValidateServiceEndPoint(ServiceEndPointConstraint cn)
        {
        }

        void ValidateValidityPeriodConstraint(ValidityPeriodConstraint cn)
        {
        }

        /// <exception cref="ArgumentException"></exception>
        void ValidateAcceptKey(IServiceProvider sp, ImplicitCertificate entry, Key privatekey)
        {
            // calculate the public key for the private key being used.
            var capture = Validate(sp).Last();

            // The full Validate above has already run and set the state before this null check.
            if (privatekey == null)
            {
                throw new ArgumentException("E3312-02: ECIC private key required for certificate accept.");
            }

            // this is a common check that may need to be centralized.
            if (new ByteArrayComparer().Compare(capture.ID, privatekey.ID) != 0)
            {
                // The accepting key's ID must equal the derived leaf key's ID byte for byte.
                throw new ArgumentException("E3312-03: ECIC invalid key specified for accept.");
            }

            // the private key must have a private key.
            if (!privatekey.HasPrivate)
            {
                throw new ArgumentException("E3312-04: ECIC key specified for accept no private.");
            }
        }

        /// <summary>
        /// sp is not used; only the keys are stored.
        /// </summary>
        void ValidationCompleted(Key[] keys, IServiceProvider sp)
        {
            // save the keys, will be necessary to hold them ready in memory
            // for validation of the certificate.
            _keys = keys;
        }

        /// <summary>
        /// validate the public key is available by checking the state.
        /// if validated, return the key.
        /// </summary>
        /// <exception cref="InvalidOperationException"></exception>
        Key ValidateKeyAvailable()
        {
            if (State is PublicKeyAvailable)
            {
                // The leaf key, i.e. the last of the keys stored by ValidationCompleted.
                return _keys!.Last();
            }
            throw new InvalidOperationException($"E2356-12: ECIC certificate public key is not available in state [{State}].");
        }

        byte[] EncodeBindingData(ImplicitCertificate entry, ConstraintSigners signers)
        {
            // The legacy path encodes a fixed SEQUENCE of UPN as a UTF8String and Gamma as an
            // OCTET STRING. signers is not used, so Issuer and Acceptor data are identical, and no
            // constraint is part of the signed bytes.
            var formats = entry.Constraints.OfType<LegacyFormatConstraint>();
            if (formats.Any())
            {
                if (formats.Count() > 1)
                {
                    throw new ArgumentException("E2438-16: only one [LegacyFormatConstraint] is allowed.");
                }

                // Any other constraint would be left out of the fixed format, so it is refused.
                if (entry.Constraints.Count() > 1)
                {
                    throw new ArgumentException("E2438-17: the [LegacyFormatConstraint] must be the only constraint.");
                }

                var bew = new BER.BERWriter();
                bew.WriteStartElement(BER.UniversalTags.SEQUENCE);
                bew.WriteNode(BER.BERNode.CreateUTF8String(entry.UPN!, null));
                bew.WriteNode(BER.BERNode.CreateOctetString(entry.Gamma!, null));
                bew.WriteEndElement();

                // The outer bytes include the SEQUENCE tag and length.
                return bew.DocumentNode.GetOuterBytes();
            }
            else
            {
                // use the binding data serializer.
                return new ECICBindingDataSerializer().EncodeBindingData(entry, signers);
            }
        }

        void SetState(CertificateState snew)
        {
            // No transition rules are enforced here; callers decide which state follows.
            _state = snew;
        }

        /// <summary>
        /// clear the [accept] signatures of all entries in the chain, except
        /// the leaf entry.
        /// </summary>
        void ClearParentAcceptEntries()
        {
            // the chain entries are not allowed to have accept signatures,
            // this would mean that they are outside of the chain, upgraded.
            // in which case, they are no longer parents, follow logic here
            // to remove the parent [accept] entries from the entire chain
            // in the certificate, except the leaf entry.
            for (int i = 0; i + 1 < _chain.Count; i++)
            {
                // Stops one short of the end, so the leaf keeps its Accept.
                _chain[i].Accept = null;
            }
        }

        /// <summary>
        /// trigger validation event.
        /// </summary>
        void TriggerValidationEvent(ECICValidationEventArgs e)
        {
            // Handlers run synchronously; an exception from a handler propagates out of Validate.
            Validation?.Invoke(this, e);
        }
    }


    /// <summary>
    /// simple certificate factory.
    /// </summary>
    public class ECICertificateFactory
    {
        /// <summary>
        /// load from bytes.
        /// </summary>
        public IECICertificateTemplate Load(byte[] bytes)
        {
            // Throws if the bytes do not decode to a CertificateBody. The result is loaded, not
            // validated.
            var ecic = new ECICertificate2();
            ecic.Load(bytes);
            return ecic;
        }

        /// <summary>
        /// create new empty certificate.
        /// </summary>
        public IECICertificateTemplate CreateNew()
        {
            return new ECICertificate2();
        }
    }
}
