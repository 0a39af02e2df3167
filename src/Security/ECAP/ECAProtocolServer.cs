/*
 * Runs the server side of the ECAP exchange as a state machine on top of ECAProtocolBase. A
 * Commitment received in ServerInitial, or a key assigned to InjectedCommitment, supplies the
 * client's ephemeral key R1. The server then creates R2, derives the shared secret and answers
 * with a signed Challenge, keeping its signature as S2. A Request that arrives next is answered
 * with a protected Status. A Response is validated against S2 and its elements are copied into
 * properties; the optional TicketCheckout callback can reject it, and otherwise a Ticket ends the
 * exchange in ServerReady. Each step sets its state before doing the work that depends on that
 * state.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Common;
using Security.Diagnostics;
using Security.ECAP;
using Security.ECAP.Elements;
using Security.ECAP.Messages;
using Security.ECAP.States;
using Security.Interfaces;
using Security.Methods;
using Security.Reason;

namespace Security.ECAP
{
    internal class ECAProtocolServer : ECAProtocolBase, IECAProtocolServer
    {
        public override bool IsClient => false;

        public byte[] S2 { get; private set; }

        public byte[] S3 { get; private set; }

        public string ServiceIdentification { get; private set; }

        public bool EnableNameRequested { get; set; }

        public string NameRequested { get; private set; }

        public byte[] OriginalCredential { get; private set; }

        public byte[] TicketPayload { get; set; }

        /// <summary>
        /// Assigning a key skips the Commitment message: the key becomes R1, and the resulting
        /// Challenge is stored in _queuedresponse instead of being returned.
        /// </summary>
        public Key InjectedCommitment
        {
            get { return null; }
            set { ProcessInjectedCommitment(value); }
        }

        /// <summary>
        /// Optional callback that runs while a Response is processed; returning false throws
        /// InvalidOperationException before any Ticket is built.
        /// </summary>
        public Func<ISecurityProtocolTerminal, bool> TicketCheckout { get; set; }

        public ECAProtocolServer(IServiceProvider principal)
            : base(principal, new ServerInitial())
        {
        }

        /// <summary>
        /// Dispatches on the state and the message type together. ServerWaitResponse accepts either
        /// a Request or a Response, and any other pairing goes to the base handler.
        /// </summary>
        protected override object ProcessOverride(object m)
        {
            if (State is ServerInitial && m is Commitment c)
                return ProcessCommitment(c);

            if (State is ServerWaitResponse && m is Request)
                return ProcessFirstRequest((Request)m);

            if (State is ServerWaitRequest && m is Request)
                return ProcessNextRequest((Request)m);

            if (State is ServerWaitResponse && m is Response)
                return ProcessResponse((Response)m);

            return base.ProcessOverride(m);
        }

        /// <summary>
        /// [IN REQUEST]
        /// {Sequence}
        /// {Valid Method list}
        /// </summary>
        protected virtual object ProcessFirstRequest(Request request)
        {
            SetState(new ServerProcessFirstRequest());

            return SendCredentialStatus();
        }

        /// <summary>
        /// [OUT STATUS]
        /// {Sequence}
        /// {Protected [reason if any] [valid method list]}
        /// [OUT REQUEST MORE]
        /// </summary>
        private object SendCredentialStatus(SecurityReason reason = null)
        {
            // The elements are wrapped in one protected element in this order: the sequence, then
            // the two methods when a retry is allowed, then the reason if one is given.
            var elements = new List<object>();
            elements.Add(CreateSequence());
            if (ShouldAllowRetry())
            {
                elements.Add(new PasswordMethod());
                elements.Add(new CryptokiMethod());
            }
            if (reason != null)
                elements.Add(reason);
            var response = new Status();
            response.Elements.Add(ProtectElements(elements));

            // Moving to ServerWaitRequest routes the next Request to ProcessNextRequest instead of
            // ProcessFirstRequest.
            SetState(new ServerWaitRequest());
            return response;
        }

        /// <summary>
        /// [IN REQUEST]
        /// {Sequence} [echoed back in 'reason' response]
        /// {Protected [method EXCHANGE,SOFTOTP,PASSWORD] [credential]}
        /// </summary>
        private object ProcessNextRequest(Request request)
        {
            SetState(new ServerProcessSubsequentRequest());

            Validate(request.Elements);

            var credential = ValidatedElements.GetElement<CredentialElement>();
            Common.Log.Debug("TODO: validate: {0}", credential.Password == null ? null : "***");
            return SendCredentialStatus(new InvalidCredentialReason());
        }

        /// <summary>
        /// [IN COMMITMENT]
        /// {Primitve: Client-ephemeral-key|password-hash}
        /// [OUT CHALLENGE]
        /// {Primitve: Server-ephemeral-key}
        /// {Sequence}
        /// {Certificate}
        /// {Protected [Sequence] [Certificate]}
        /// {Actual-Signature}
        /// </summary>
        private object ProcessCommitment(Commitment m)
        {
            // ServerStarted must be set first, because CalculateSharedSecret runs only in an
            // AcceptSecret state and uses this state to pick the server's key order.
            SetState(new ServerStarted());
            Validate(m.Elements);
            // The client's ephemeral key becomes R1 and is recorded so that it is deleted from the
            // key store when this instance is disposed.
            R1 = CaptureToDiscard(LoadKey(m.GetElement<ClientEphemeralElement>()));
            return ProcessCommitmentContinue();
        }

        private void ProcessInjectedCommitment(Key r1)
        {
            SetState(new ServerStarted());
            R1 = r1;
            _queuedresponse = ProcessCommitmentContinue();
        }

        private object ProcessCommitmentContinue()
        {
            // R2 must exist before CalculateSharedSecret runs, because in ServerStarted the secret
            // is computed from R2 and then R1.
            R2 = CreateEphemeral();
            CalculateSharedSecret();
            SetState(new ServerCommitmentOK());

            var response = new Challenge();

            IEnumerable<Element> signed = new Element[]
            {
                CreateSequence(),
                new CertificateElement(Local.GetEncodedCertificate())
            };

            var protectedElements = new[] { new ServerEphemeralElement() { RawData = R2.RawData } };
            response.Elements.AddRange(protectedElements);
            // A selector element is added only when selector 1 was requested, either by parameter
            // or by the peer.
            response.Elements.AddRange(GenerateProtectionSelector());

            response.Elements.Add(
                ProtectElements(signed));

            // S2 signs the ephemeral element followed by the sequence and certificate elements,
            // using R1 and R2. It is kept because the Response is later validated against it.
            S2 = SignElements(R1, protectedElements.Concat(signed), R2);
            response.Elements.Add(
                new ImplicitSignature() { RawData = S2 });

            SetState(new ServerWaitResponse());
            return response;
        }

        /// <summary>
        /// [IN RESPONSE]
        /// {Sequence}
        /// {DynamicPassword?} // must not be BER present if empty or zero (or assure PKCS11 always return non-null')
        /// {Certificate?}
        /// {Primitive: implicit service-identification (node=fqn)}
        /// {Actual signature}
        /// </summary>
        private object ProcessResponse(Response response)
        {
            if (!(State is ServerWaitResponse))
                throw new InvalidOperationException($"E3507-22: ECAP response was unexpected in state [{State}].");

            SetState(new ServerProcessResponse());
            // The Response elements are validated against S2 from the Challenge, and the result is
            // kept as S3.
            S3 = Validate(response.Elements, S2);
            ExtractResponseElements();
            // Without a TicketCheckout callback, every validated Response goes on to a Ticket.
            if (TicketCheckout != null)
            {
                SetState(new ServerTicketCheckout());
                if (!TicketCheckout(this))
                    throw new InvalidOperationException("ECAP ticket checkout rejected the peer.");
            }
            SetState(new ServerTicketPrepare());

            var ticket = new Ticket();
            // With no TicketPayload set, the Ticket is sent with an empty element list.
            if (TicketPayload != null)
            {
                var element = new TicketPayloadElement { Payload = TicketPayload };
                ticket.Elements.Add(ProtectElements(new[] { element }));
            }
            SetState(new ServerReady());

            return ticket;
        }

        private void ExtractResponseElements()
        {
            // Certificate and sequence elements are skipped. A repeated element overwrites the
            // earlier value, and an unknown type only logs a warning.
            foreach (var e in ValidatedElements)
            {
                if (e is CertificateElement ||
                    e is SequenceElement)
                {
                    // do nothing
                }
                else if (e is ServiceIdentificationElement s)
                    ServiceIdentification = s.ID;
                else if (e is NameRequestedElement n)
                {
                    // A name request is accepted only when EnableNameRequested is true; otherwise
                    // the whole Response fails.
                    if (EnableNameRequested)
                        NameRequested = n.QualifiedName;
                    else
                        throw new InvalidOperationException($"E2268-11: ECAP name-requested is not supported by this instance.");
                }
                else if (e is OriginalCredentialElement original)
                    OriginalCredential = original.EncodedCredential;
                else
                    Warning($"W2268-10: ECAP response element [{e}] was unused.");
            }
        }
    }
}
