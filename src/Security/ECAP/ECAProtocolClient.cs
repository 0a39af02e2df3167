/*
 * Client role of ECAP. Start sends a Commitment carrying the key from CreateEphemeral and any
 * requested selectors. Process then handles the server's Challenge, replies with a protected,
 * signed Response, and finally handles an optional Ticket. Each handler runs only in the state its
 * predecessor left: ClientInitial, ClientStarted, ClientResponseSent, then ClientReady. Setting
 * InjectedCommitment replaces the commitment step with a supplied key.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Security.ECAP.Elements;
using Security.ECAP.Messages;
using Security.ECAP.States;
using Security.Interfaces;

namespace Security.ECAP
{
    class ECAProtocolClient : ECAProtocolBase, IECAProtocolClient
    {
        public override bool IsClient
        {
            get { return true; }
        }

        /// <summary>
        /// Set by ProcessChallenge to the challenge's verified implicit signature; SendResponse
        /// passes it to SignElements.
        /// </summary>
        public byte[] S2 { get; private set; }

        /// <summary>
        /// Set by SendResponse to the signature appended to the Response.
        /// </summary>
        public byte[] S3 { get; private set; }

        public string ServiceIdentification { get; set; }

        public byte[] TicketPayload { get; private set; }

        public string NameRequested { get; set; }

        public byte[] OriginalCredential { get; set; }

        /// <summary>
        /// The getter always returns null. Setting it in ClientInitial takes the key as R1 and
        /// moves to ClientStarted without sending a Commitment; any other state throws.
        /// </summary>
        public Key InjectedCommitment
        {
            get { return null; }
            set
            {
                ProcessInjectedCommitment(value);
            }
        }

        /// <summary>
        /// True by default; when false, OnChallengeReceived moves to ClientReady, and a later
        /// Ticket falls through to the base, which throws.
        /// </summary>
        public bool WantTicket { get; set; }

        public ECAProtocolClient(IServiceProvider principal, long protectionselector = 0)
            : base(principal, new ClientInitial())
        {
            WantTicket = true;

            // A selector of 0 or less requests nothing.
            if (protectionselector > 0)
            {
                AddRequestedSelector(protectionselector);
            }
        }

        protected override object StartOverride()
        {
            if (State is ClientInitial)
            {
                return GenerateCommitment();
            }

            return base.StartOverride();
        }

        protected override object ProcessOverride(object m)
        {
            // A Challenge is accepted only in ClientStarted and a Ticket only in
            // ClientResponseSent; anything else, including a remote Error or Status, reaches the
            // base, which throws.
            if (State is ClientStarted)
            {
                if (m is Challenge challenge)
                {
                    ProcessChallenge(challenge);

                    return OnChallengeReceived();
                }
            }
            if (State is ClientResponseSent)
            {
                if (m is Ticket ticket)
                {
                    return ProcessTicket(ticket);
                }
            }

            return base.ProcessOverride(m);
        }

        protected virtual object OnChallengeReceived()
        {
            // The Response is built first, and only afterwards may the state jump to ClientReady.
            var
                r = SendResponse();

            if (!WantTicket)
            {
                SetState(new ClientReady());
            }

            return r;
        }


        #region methods

        private object GenerateCommitment()
        {
            R1 = CreateEphemeral();

            var
                m = new Commitment()
                {
                    Elements =
                    {
                        new ClientEphemeralElement() { RawData = R1.RawData }
                    }
                };

            m.Elements.AddRange(
                GenerateProtectionSelector());

            // Uses up outgoing number 0 without sending it, so the Response's sequence element
            // carries 1; the injected-commitment path skips this, and its Response carries 0.
            CreateSequence();

            SetState(new ClientStarted());

            return m;
        }

        private void ProcessInjectedCommitment(Key value)
        {
            if (State is ClientInitial)
            {
                R1 = value;

                SetState(new ClientStarted());
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Selectors, R2 and the shared secret are set up before Validate runs over all challenge
        /// elements.
        /// </summary>
        private void ProcessChallenge(Challenge challenge)
        {
            foreach (var e in challenge.Elements.OfType<ProtectionSelectorElement>())
            {
                ProcessProtectionSelector(e);
            }

            R2 = LoadKey(challenge.GetElement<ServerEphemeralElement>());

            CalculateSharedSecret();

            S2 = Validate(challenge.Elements, null);

            SetState(new ClientChallengeProcessed());
        }


        private object SendResponse()
        {
            // Set first because SignElements signs a response only in this state.
            SetState(new ClientResponsePrepare());

            var
                c = new List<Element>();

            c.Add(CreateSequence());

            c.Add(new CertificateElement(
                buffer: this.Local.GetEncodedCertificate()));

            if (ServiceIdentification != null)
            {
                c.Add(new ServiceIdentificationElement() { ID = ServiceIdentification });
            }

            if (NameRequested != null)
            {
                c.Add(new NameRequestedElement() { QualifiedName = NameRequested });
            }

            if (OriginalCredential != null)
            {
                c.Add(new OriginalCredentialElement() { EncodedCredential = OriginalCredential });
            }

            // The sequence, certificate and optional elements are protected as one element; the
            // signature over that same list c is appended unprotected.
            var
                m = new Response()
                {
                    Elements =
                    {
                        ProtectElements(c)
                    }
                };

            S3 = SignElements(R1, c, R2, S2);

            m.Elements.Add(new ImplicitSignature() { RawData = S3 });

            SetState(new ClientResponseSent());

            return m;
        }

        private object ProcessTicket(Ticket ticket)
        {
            // ClientTicketProcess lets Validate finish without an implicit signature. Only the
            // first TicketPayloadElement is kept, and returning null means nothing is sent.
            SetState(new ClientTicketProcess());

            Validate(ticket.Elements, null);

            SetState(new ClientReady());

            var
                payload = ValidatedElements.OfType<TicketPayloadElement>()
                .FirstOrDefault();

            if (payload != null)
            {
                TicketPayload = payload.Payload;
            }

            return null;
        }

        #endregion
    }
}
