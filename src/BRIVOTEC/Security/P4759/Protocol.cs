using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using Common;
using Common.Stateful;
using BRIVOTEC;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Exceptions;
using BRIVOTEC.Security.Abstract;
using BRIVOTEC.Security.Data;
using Serialization.BER;

namespace BRIVOTEC.Security.P4759
{
    /// <summary>
    /// Common base implementations for CUBE authentication.
    /// </summary>
    public abstract class P4759AuthBase : StatefulObject, IAuthenticationProtocol
    {
        /// <summary>
        /// Invariant client nonce for this protocol.
        /// </summary>
        protected byte[] _nonceC;

        /// <summary>
        /// Invariant host nonce for this protocol.
        /// </summary>
        protected byte[] _nonceH;

        /// <summary>
        /// Invariant client secret for this protocol.
        /// </summary>
        protected byte[] _secretC;

        /// <summary>
        /// Invariant host secret for this protocol.
        /// </summary>
        protected byte[] _secretH;

        /// <summary>
        /// Lazy reference to the remote credential.
        /// </summary>
        private readonly Lazy<CubeNetCertificate> _remotecredential;

        /// <summary>
        /// Record for the response message;
        /// </summary>
        protected class Completed : StateBase { }

        /// <summary>
        /// Common header of the protocol messages.
        /// </summary>
        protected abstract class Header
        {
            /// <summary>
            /// Should be 1.
            /// </summary>
            public int Version;

            /// <summary>
            /// Timestamp for the message.
            /// </summary>
            public DateTime Timestamp;
        }

        /// <summary>
        /// Content of the `challenge.message` message.
        /// </summary>
        protected class Challenge : Header
        {
            /// <summary>
            /// Server nonce.
            /// </summary>
            public byte[] Nonce;

            /// <summary>
            /// Server verification.
            /// </summary>
            public byte[] Verify;
        }

        /// <summary>
        /// Content of the `response.message` message.
        /// </summary>
        protected class Response : Header
        {
            /// <summary>
            /// Client verification.
            /// </summary>
            public byte[] Verify;

            /// <summary>
            /// Client secret.
            /// </summary>
            public byte[] Secret;

            /// <summary>
            /// Access-ticket to be provided by the host.
            /// </summary>
            public byte[] AccessTicket;
        }

        /// <summary>
        /// Content of `the ticket.message` message.
        /// </summary>
        protected class Ticket : Header
        {
            /// <summary>
            /// Host/server secret.
            /// </summary>
            public byte[] Secret;

            /// <summary>
            /// Access-ticket to be passed to the client.
            /// </summary>
            public byte[] AccessTicket;

            /// <summary>
            /// Provider access-token.
            /// </summary>
            public byte[] AccessToken;

            /// <summary>
            /// Access-token lifetime.
            /// </summary>
            public int TokenTTL;
        }

        /// <summary>
        /// Responds to security protocol input data.
        /// </summary>
        /// <param name="input">Input from peer or `null` to restart the protocol.</param>
        /// <returns>Response bytes from authentication or `null`.</returns>
        public abstract byte[] Transact(byte[] input);

        /// <summary>
        /// Authentication protocol host.
        /// </summary>
        public IAuthenticationProtocolHost Host { get; }

        /// <summary>
        /// Protocol error, if any.
        /// </summary>
        public Exception Error { get; }

        /// <summary>
        /// Local identifier.
        /// </summary>
        public int ID { get; }

        /// <summary>
        /// Flag indicating whether the protocol has completed.
        /// </summary>
        public bool IsCompleted
        {
            get { return State is Completed; }
        }

        /// <summary>
        /// Identifier of this protocol.
        /// </summary>
        public string ProtocolIdentifier
        {
            get { return "P4759-05"; }
        }

        /// <summary>
        /// Returns the remote certificate.
        /// </summary>
        public virtual X509Certificate2 RemoteCertificate
        {
            get { return null; }
        }

        /// <summary>
        /// Returns the remote credential.
        /// </summary>
        public CubeNetCertificate RemoteCredential
        {
            get { return _remotecredential.Value; }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="host">Authentication protocol host.</param>
        public P4759AuthBase(IAuthenticationProtocolHost host)
        {
            ID = ObjectNumberFactory.GetNextID();
            Host = host ?? throw new ArgumentNullException(nameof(host));
            _remotecredential = new Lazy<CubeNetCertificate>(ValidateRemoteCredential);
        }

        /// <summary>
        /// Returns a string for this protocol instance.
        /// </summary>
        public override string ToString()
        {
            return GetType().Name + "(" + ID + ")";
        }

        /// <summary>
        /// Hashes both secrets and both nonces with the tweak; each side holds all four once the
        /// ticket has been exchanged.
        /// </summary>
        public byte[] DeriveSessionKey(byte[] tweak = null)
        {
            if (!IsCompleted)
            {
                throw new InvalidOperationException("E4760-26: CUBE authentication P4759 not completed.");
            }
            return _secretC.Concat(_secretH, _nonceC, _nonceH, tweak ?? new byte[0]).ToSHA256();
        }

        /// <summary>
        /// Encodes one message field; null gives no node.
        /// </summary>
        protected BERNode EncodeValue<V>(V value)
        {
            switch (value)
            {
                case null: return null;
                case byte[] b: return BERNode.CreateOctetString(b);
                case int i: return BERNode.CreateSignedInteger(i);
                case DateTime t: return BERNode.CreateGeneralizedTime(t);
                default: throw new NotSupportedException("E4763-25: encoding of [" + typeof(V).Name + "].");
            }
        }

        /// <summary>
        /// Throws an authentication exception when the condition fails.
        /// </summary>
        /// <param name="condition">Condition to check.</param>
        /// <param name="message">Error message.</param>
        protected void Check(bool condition, string message)
        {
            if (!condition)
            {
                throw new AuthenticationException(message ?? "E4760-23: CUBE authentication P4759 check failed.");
            }
        }

        /// <summary>
        /// Returns the validated remote credential.
        /// </summary>
        /// <returns>Remote credential or `null`.</returns>
        protected virtual CubeNetCertificate ValidateRemoteCredential()
        {
            return null;
        }

        /// <summary>
        /// Clones a certificate with its private key for use with CMS.
        /// </summary>
        /// <param name="c">Certificate to clone.</param>
        /// <returns>Returns the cloned certificate.</returns>
        private X509Certificate2 CloneCertificateForCmsPrivateKey(X509Certificate2 c)
        {
            // The PFX round trip gives the clone its own exportable private key that CMS signing
            // and decryption can use; the password only protects the in-memory export and is
            // discarded with it.
            return new X509Certificate2(c.Export(X509ContentType.Pfx, "password4771"), "password4771", X509KeyStorageFlags.DefaultKeySet);
        }

        /// <summary>
        /// Signs the supplied content and envelopes it for the recipient when given.
        /// </summary>
        /// <param name="content">Content bytes.</param>
        /// <param name="csigner">Signer certificate.</param>
        /// <param name="crecipient">Recipient certificate or `null`.</param>
        /// <returns>Returns the encoded CMS message.</returns>
        protected byte[] WrapCms(byte[] content, X509Certificate2 csigner, X509Certificate2 crecipient = null)
        {
            SignedCms signed;
            CmsSigner signer;
            var info = new ContentInfo(content);

            // When a recipient is given, the content is encrypted first and the envelope is then
            // signed, so the outer layer is always a signed message whose inner type is enveloped
            // data.
            if (crecipient != null)
            {
                Trace(ShowCMS, "M4763-12: CMS envelope for " + crecipient.Subject.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " ...");

                var envelope = new EnvelopedCms(info);
                var recipient = new CmsRecipient(crecipient);
                envelope.Encrypt(recipient);
                content = envelope.Encode();
                // The inner content type is set to enveloped data so that UnWrapCms recognises the
                // payload and decrypts it before reading the message.
                info = new ContentInfo(Oid.FromOidValue("1.2.840.113549.1.7.3", OidGroup.All), content);
            }

            try
            {
                // The clone is disposed once the signature exists; the signed object keeps only
                // the encoded signature and never holds the key.
                using (var c = CloneCertificateForCmsPrivateKey(csigner))
                {
                    signer = new CmsSigner(SubjectIdentifierType.SubjectKeyIdentifier);
                    signer.Certificate = c;
                    signed = new SignedCms(info);
                    signed.ComputeSignature(signer);
                }

                Trace(ShowCMS, "M4763-12: CMS signed by " + csigner.Subject.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + ".");
            }
            catch (Exception e)
            {
                Warning(true, "W4771-12: CMS signature computation failed: " + e.Message, e);
                // The failure is logged as a warning and then rethrown, so the caller still sees
                // the original exception.
                throw e.PreserveStackTrace();
            }

            return signed.Encode();
        }

        /// <summary>
        /// Verifies and unpacks the supplied CMS message.
        /// </summary>
        /// <param name="content">Encoded CMS message.</param>
        /// <param name="onsigners">Callback receiving the signers or `null`.</param>
        /// <param name="owncert">Own certificate for decryption or `null`.</param>
        /// <param name="requireenvelope">Flag requiring an encrypted envelope.</param>
        /// <returns>Returns the inner content bytes.</returns>
        protected byte[] UnWrapCms(byte[] content, Action<SignerInfoCollection> onsigners = null, X509Certificate2 owncert = null, bool requireenvelope = false)
        {
            SignedCms signed;
            ContentInfo info;
            bool again;
            bool enveloped = false;

            signed = new SignedCms();
            signed.Decode(content);
            // Passing true checks the signature value only and skips certificate chain validation;
            // trust in the signer is left to the onsigners callback.
            signed.CheckSignature(true);

            // The callback runs after the signature check and before any decryption, so the signer
            // can be accepted or rejected before the content is read.
            if (onsigners != null)
            {
                onsigners(signed.SignerInfos);
            }

            info = signed.ContentInfo;

            // The loop removes enveloped layers one at a time until it reaches plain data; any
            // other content type stops it with an exception.
            do
            {
                again = false;

                var t = info.ContentType;

                Trace(ShowCMS, "M4763-13: CMS decoding " + t.Value + " (" + t.FriendlyName + ") ....");

                // An enveloped layer with no owncert is an error rather than being passed through,
                // so a caller that does not expect encryption never receives ciphertext.
                if (t.Value == "1.2.840.113549.1.7.3")
                {
                    if (owncert != null)
                    {
                        var envelope = new EnvelopedCms();
                        envelope.Decode(info.Content);

                        using (var c = CloneCertificateForCmsPrivateKey(owncert))
                        {
                            var certs = new X509Certificate2Collection(c);
                            envelope.Decrypt(certs);
                        }

                        info = envelope.ContentInfo;
                        enveloped = true;
                        again = true;
                    }
                    else
                    {
                        throw new ApplicationException("E4763-17: unable to retrieve decryption certificate.");
                    }
                }
                else if (t.Value != "1.2.840.113549.1.7.1")
                {
                    throw new NotSupportedException("E4763-14: CMS content-type " + t.Value + " (" + t.FriendlyName + ") was not supported.");
                }
            }
            while (again);

            // Set requireenvelope when the message must have been encrypted to this party; a
            // message that is only signed is then refused even though its signature is valid.
            if (requireenvelope && !enveloped)
            {
                throw new AuthenticationException("E4764-01: CMS envelope required.");
            }

            return info.Content;
        }

        /// <summary>
        /// Returns the next nonce.
        /// </summary>
        /// <returns>Returns the nonce.</returns>
        protected byte[] CreateNonce()
        {
            // Each nonce is 16 bytes; client and host secrets are produced by the same call and
            // have the same length.
            const int cnt = 16;
            return AccessTokenFactory.CreateNonce(cnt, false);
        }

        /// <summary>
        /// Returns the current timestamp.
        /// </summary>
        /// <returns>Returns the current timestamp.</returns>
        protected DateTime GetTimestamp()
        {
            // Each call is meant to return a distinct time value, so two messages built in quick
            // succession do not carry the same timestamp.
            return UniqueTimeSource.GetUniqueTime();
        }

        /// <summary>
        /// Adds the value node to the supplied root element.
        /// </summary>
        /// <typeparam name="V">BERNode value type.</typeparam>
        /// <param name="c">BERNode root element.</param>
        /// <param name="value">BERNode value argument.</param>
        /// <param name="ctag">BERNode context tag.</param>
        protected void EncodeNode<V>(BERNode c, V value, int? ctag = null)
        {
            var n = this.EncodeValue<V>(value);

            // A context-tagged field is optional: a null value leaves the field out, while a null
            // value for an untagged field throws because that field is mandatory.
            if (ctag != null)
            {
                if (n != null)
                {
                    c.Nodes.Add(BERNode.CreateContextSpecific(ctag.Value, n));
                }
            }
            else
            {
                if (n != null)
                {
                    c.Nodes.Add(n);
                }
                else
                {
                    throw new ArgumentException("E4764-03: mandatory element was missing.");
                }
            }
        }

        /// <summary>
        /// Adds the value node to the supplied root element.
        /// </summary>
        /// <param name="c">BERNode root element.</param>
        /// <param name="value">BERNode value argument.</param>
        /// <param name="ctag">BERNode context tag.</param>
        protected void EncodeOctetStringNode(BERNode c, byte[] value, int? ctag = null)
        {
            // Unlike EncodeNode, an untagged null value is not rejected here; it is passed
            // straight to CreateOctetString.
            if (ctag != null)
            {
                if (value != null)
                {
                    c.Nodes.Add(BERNode.CreateContextSpecific(ctag.Value, BERNode.CreateOctetString(value)));
                }
            }
            else
            {
                c.Nodes.Add(BERNode.CreateOctetString(value));
            }
        }

        /// <summary>
        /// Encodes the type-specific message header of the supplied root element.
        /// </summary>
        /// <typeparam name="T">BERNode value type.</typeparam>
        /// <param name="argument">Structure to be encoded.</param>
        /// <returns>Returns the encoded bytes.</returns>
        protected byte[] Encode<T>(T argument) where T : Header
        {
            // The layout is a SEQUENCE of version, timestamp, then the fields for the type in a
            // fixed order. Decode reads by position, so both sides must keep the same order.
            var n = BERNode.CreateSequence();

            // encode <all>:
            n.Nodes.Add(BERNode.CreateSignedInteger(argument.Version));
            n.Nodes.Add(BERNode.CreateGeneralizedTime(argument.Timestamp));

            // encode <type-specific>:
            if (typeof(T) == typeof(Challenge))
            {
                var y = argument as Challenge;
                EncodeNode(n, y.Nonce, null);
                EncodeNode(n, y.Verify, null);
            }
            else if (typeof(T) == typeof(Response))
            {
                var y = argument as Response;
                EncodeNode(n, y.Verify, null);
                EncodeNode(n, y.Secret, null);
                // Tag 1 is optional, so a response without an existing ticket encodes as only
                // version, timestamp, verify and secret.
                EncodeNode(n, y.AccessTicket, 1);
            }
            else if (typeof(T) == typeof(Ticket))
            {
                var y = argument as Ticket;
                EncodeNode(n, y.Secret, null);
                EncodeNode(n, y.AccessTicket, 1);
                EncodeNode(n, y.AccessToken, 2);
                // TokenTTL is an int, so it is always given to EncodeNode; whether the field
                // appears depends on EncodeValue returning a node for it.
                EncodeNode(n, y.TokenTTL, 3);
            }
            else
            {
                throw new NotSupportedException("E4763-08: encoding of [" + typeof(T).Name + "].");
            }

            Trace(
                ShowEncoding,
                "M4763-24: AUTH [" + typeof(T).Name + "] encoded:",
                ObjectDebugFormatter.ToDebugString(argument),
                n.ToPrettyString()
                );

            return n.GetOuterBytes();
        }

        /// <summary>
        /// Decodes one node associated with an index from the supplied root element.
        /// </summary>
        /// <param name="root">BERNode root element.</param>
        /// <param name="index">Node index.</param>
        /// <param name="ctag">BERNode context tag.</param>
        /// <returns>Returns the value bytes from the node.</returns>
        private byte[] DecodeNode(BERNode root, ref int index, int? ctag = null)
        {
            BERNode n;
            byte[] w = null;

            // Reading past the end gives null rather than an exception, which lets optional
            // trailing fields be left out.
            n = index < root.Nodes.Count ? root.Nodes[index] : null;

            if (ctag == null)
            {
                if (n == null) throw new ApplicationException("E4763-23: missing node index " + index);
                w = n.Value;
                index++;
            }
            else if (n != null && n.Tag.Number == ctag.Value)
            {
                if (0 < n.Nodes.Count)
                {
                    w = n.Nodes[0].Value;
                }
                index++;
            }

            return w;
        }

        /// <summary>
        /// Decodes the supplied encoded message.
        /// </summary>
        /// <typeparam name="T">Type of decoding result.</typeparam>
        /// <param name="content">BER encoded bytes.</param>
        /// <param name="result">Resulting message.</param>
        protected void Decode<T>(byte[] content, out T result) where T : Header
        {
            var n = BERNode.Parse(content);
            // Positions 0 and 1 hold version and timestamp, which are read after the type-specific
            // fields, so decoding of the fields starts at index 2.
            var i = 2;

            if (typeof(T) == typeof(Challenge))
            {
                var c = new Challenge();
                c.Nonce = DecodeNode(n, ref i, null);
                c.Verify = DecodeNode(n, ref i, null);
                result = c as T;
            }
            else if (typeof(T) == typeof(Response))
            {
                var c = new Response();
                c.Verify = DecodeNode(n, ref i, null);
                c.Secret = DecodeNode(n, ref i, null);
                c.AccessTicket = DecodeNode(n, ref i, 1);
                result = c as T;
            }
            else if (typeof(T) == typeof(Ticket))
            {
                var c = new Ticket();
                c.Secret = DecodeNode(n, ref i, null);
                c.AccessTicket = DecodeNode(n, ref i, 1);
                c.AccessToken = DecodeNode(n, ref i, 2);
                // TokenTTL (tag 3) is optional; when absent it keeps its default of 0.
                var ttl = i < n.Nodes.Count ? n.Nodes[i] : null;
                if (ttl != null && ttl.Tag.Number == 3 && 0 < ttl.Nodes.Count)
                {
                    c.TokenTTL = ttl.Nodes[0].GetInt32();
                    i++;
                }
                result = c as T;
            }
            else
            {
                throw new NotSupportedException("E4763-09: decoding of [" + typeof(T).Name + "].");
            }

            // The version is copied into the result but not compared against an expected value
            // here.
            result.Version = n.Nodes[0].GetInt32();
            result.Timestamp = n.Nodes[1].GetGeneralizedTime();

            Trace(
                ShowEncoding,
                "M4763-24: AUTH [" + typeof(T).Name + "] decoded:",
                ObjectDebugFormatter.ToDebugString(result),
                n.ToPrettyString()
                );
        }

        // Tracing...

        /// <summary>
        /// Returns the P4759 trace flag.
        /// </summary>
        protected virtual bool ShowIO
        {
            get { return ClassTrace.IsTraceEnabled(typeof(P4759IOTraceFlag)); }
        }

        /// <summary>
        /// Returns the P4759 trace flag.
        /// </summary>
        protected virtual bool ShowCMS
        {
            get { return false; }
        }

        /// <summary>
        /// Returns the P4759 trace flag.
        /// </summary>
        protected virtual bool ShowEncoding
        {
            get { return false; }
        }
    }

    /// <summary>
    /// Client sign-in for CUBE.
    /// </summary>
    public class P4759AuthClient : P4759AuthBase
    {
        /// <summary>
        /// Client state objects.
        /// </summary>
        private class WaitForChallenge : StateBase { }
        private class WaitForTicket : StateBase { }

        /// <summary>
        /// Identity certificate for this client host.
        /// </summary>
        protected X509Certificate2 ClientCertificate { get; }

        /// <summary>
        /// Existing contingent access-ticket to use and upgrade.
        /// </summary>
        protected IContingentAccessTicket ExistingTicket { get; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="host">Authentication protocol host.</param>
        /// <param name="certificate">Certificate for setting up transactions.</param>
        public P4759AuthClient(IAuthenticationProtocolHost host, X509Certificate2 certificate, IContingentAccessTicket existing = null) : base(host)
        {
            ClientCertificate = certificate ?? throw new ArgumentNullException();
            ExistingTicket = existing;
        }

        /// <summary>
        /// Returns the server certificate.
        /// </summary>
        public override X509Certificate2 RemoteCertificate
        {
            get { return _remotecert; }
        }
        private X509Certificate2 _remotecert;

        /// <summary>
        /// Responds to security protocol input data.
        /// </summary>
        /// <param name="input">Input from peer or `null` to restart the protocol.</param>
        /// <returns>Response bytes from authentication or `null`.</returns>
        public override byte[] Transact(byte[] input)
        {
            byte[] v;

            if (input == null)
            {
                // A null input starts the client side: the client nonce is sent in plain form as
                // the first message, and this is allowed only from the Initial state.
                if (State is Initial)
                {
                    v = _nonceC = CreateNonce();
                    SetState(new WaitForChallenge());
                }
                else
                {
                    throw new InvalidOperationException("E4763-07: protocol was already started.");
                }
            }
            else if (State is WaitForChallenge)
            {
                v = ReceiveChallenge(input);
                SetState(new WaitForTicket());
            }
            else if (State is WaitForTicket)
            {
                v = ReceiveTicket(input);
                SetState(new Completed());
            }
            else
            {
                // Input that arrives after Completed, or before the protocol has started, lands
                // here.
                throw new NotImplementedException("E4760-17: CUBE auth data not used in [" + State + "].");
            }

            return v;
        }

        /// <summary>
        /// Processes the message containing the remote challenge.
        /// </summary>
        /// <param name="input">Input bytes from peer.</param>
        /// <returns>Response message derived from the challenge.</returns>
        private byte[] ReceiveChallenge(byte[] input)
        {
            var v = UnWrapCms(input, sinfos =>
            {
                // Every signer certificate must pass validation; ValidateHostCertificate throws on
                // the first one refused. When several are accepted, the last becomes
                // RemoteCertificate.
                var u = from s in sinfos.Cast<SignerInfo>()
                        from c in ValidateHostCertificate(s.Certificate)
                        select c;
                foreach (var c in u)
                {
                    Host.Insert(c);
                    _remotecert = c;
                }
            });

            // input challenge:

            Check(RemoteCertificate != null, "E4763-11: host certificate unavailable.");

            Trace(
                ShowIO,
                "M4760-20: CUBE authentication P4759 ----> challenge " + RemoteCertificate.Subject.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + ":",
                v.ToPrettyString()
                );

            this.Decode<Challenge>(v, out Challenge y);
            _nonceH = y.Nonce;

            // The host proves it saw the client nonce with SHA-256 over "server" followed by the
            // host nonce and then the client nonce. The fixed labels and opposite nonce order stop
            // the client's proof from being reused as the host's.
            var expected = "server"
                .ToUTF8()
                .Concat(_nonceH, _nonceC)
                .ToSHA256();

            // FixedTimeEquals keeps the comparison time the same no matter where the bytes first
            // differ.
            Check(
                y.Verify != null && CryptographicOperations.FixedTimeEquals(y.Verify, expected),
                "E4763-15: challenge verification failed."
                );

            // output response:

            var z = CreateResponse();

            v = Encode(z);

            Trace(
                ShowIO,
                "M4760-20: CUBE authentication P4759 <---- response " + ClientCertificate.Subject.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + ":",
                v.ToPrettyString()
                );

            // The response is signed with the client key and encrypted to the host certificate, so
            // only the host can read the client secret inside it.
            return WrapCms(v, ClientCertificate, RemoteCertificate);
        }

        /// <summary>
        /// Generates a response message for this client.
        /// </summary>
        /// <returns>Response message for this client.</returns>
        private Response CreateResponse()
        {
            var msg = new Response()
            {
                Version = 1,
                Timestamp = GetTimestamp(),
                Verify =
                        ("client"
                            .ToUTF8()
                            .Concat(_nonceC, _nonceH)
                            .ToSHA256()
                        ),
                Secret = _secretC = CreateNonce()
            };

            // optional for now ...

            var ticket = ExistingTicket;

            if (ticket != null)
            {
                msg.AccessTicket = AccessTicketSerializer.EncodeTicket(ticket);
            }

            return msg;
        }

        /// <summary>
        /// Decodes the message containing the ticket and sets this host as endorsed.
        /// </summary>
        /// <param name="input">Input bytes from peer.</param>
        /// <returns>Response message derived from the challenge.</returns>
        private byte[] ReceiveTicket(byte[] input)
        {
            // The ticket has to be decrypted with the client's own certificate and must be signed
            // by the host certificate accepted with the challenge.
            var v = UnWrapCms(input, sinfos =>
            {
                Check(
                    0 < sinfos.Count && sinfos.Cast<SignerInfo>().All(s => s.Certificate != null && s.Certificate.RawData.SequenceEqual(RemoteCertificate.RawData)),
                    "E4763-16: ticket signer was not the host certificate."
                    );
            }, ClientCertificate, true);

            var kid = CubeNetSecurityConverter.GetKeyIdentifier(RemoteCertificate).ToBase32();

            Trace(
                ShowIO,
                "M4760-20: CUBE authentication P4759 ----> ticket from " + RemoteCertificate.Subject.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) +
                    " key identifier " + kid.To20String() + ":",
                v.ToPrettyString()
                );

            this.Decode<Ticket>(v, out Ticket y);
            _secretH = y.Secret;

            // retrieve access-ticket if available:

            IContingentAccessTicket class4ticket;

            if (y.AccessTicket != null)
            {
                class4ticket = AccessTicketSerializer.DecodeTicket(y.AccessTicket, Host.Lookup, null, Host.Insert);

                // A ticket that decodes but does not validate stops the handshake before any token
                // is registered.
                if (!class4ticket.IsValid)
                {
                    throw new ApplicationException("E4763-10: contingent access-ticket invalid.", class4ticket.Error);
                }
            }
            else
            {
                class4ticket = null;
            }

            var n = new AccessTokenInfo()
            {
                AccessToken = y.AccessToken,
                TTL = y.TokenTTL
            };

            // The client registers with role 0 and its received token; a ticket may be null when
            // the host sent none.
            Host.Register(class4ticket, n, 0);

            // The client returns null here, which means there is no further message to send.
            return null;
        }

        /// <summary>
        /// Validates the host certificate and yields it when accepted.
        /// </summary>
        /// <param name="cert">Certificate object to iterate for host certificate.</param>
        /// <returns>Enumeration of the certificate.</returns>
        private IEnumerable<X509Certificate2> ValidateHostCertificate(X509Certificate2 cert)
        {
            if (Host.Validate(cert, "consensus-member"))
            {
                yield return cert;
            }
            else
            {
                throw new ApplicationException("E4763-05: host certificate was not accepted.");
            }
        }
    }

    /// <summary>
    /// Host sign-in for CUBE.
    /// </summary>
    public class P4759AuthServer : P4759AuthBase
    {
        /// <summary>
        /// Server state objects.
        /// </summary>
        private class WaitForResponse : StateBase { }

        /// <summary>
        /// Identified host-certificate for this endorsment.
        /// </summary>
        public X509Certificate2 HostCertificate { get; }

        /// <summary>
        /// Existing contingent access-ticket to use and upgrade.
        /// </summary>
        private IContingentAccessTicket ExistingTicket { get; set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="host">Authentication protocol host.</param>
        /// <param name="cert">Host certificate for setting up transactions.</param>
        public P4759AuthServer(IAuthenticationProtocolHost host, X509Certificate2 cert) : base(host)
        {
            HostCertificate = cert ?? throw new ArgumentNullException("cert");
        }

        /// <summary>
        /// Responds to security protocol input data.
        /// </summary>
        /// <param name="input">Input from peer or `null` to restart the protocol.</param>
        /// <returns>Response bytes from authentication or `null`.</returns>
        public override byte[] Transact(byte[] input)
        {
            byte[] v;

            // The host's first input is the raw client nonce; it is stored without any length or
            // content check and answered with a challenge.
            if (State is Initial)
            {
                v = ValidateCommitment(input);
                SetState(new WaitForResponse());
            }
            else if (State is WaitForResponse)
            {
                v = ValidateResponse(input);
                SetState(new Completed());
            }
            else
            {
                throw new NotSupportedException("E4761-03: unexpected authentication input in state [" + State + "].");
            }

            return v;
        }

        /// <summary>
        /// Processes the message containing the remote challenge.
        /// </summary>
        /// <param name="input">Input bytes from peer.</param>
        /// <returns>Response message derived from the challenge.</returns>
        private byte[] ValidateCommitment(byte[] input)
        {
            _nonceC = input;
            return CreateChallenge();
        }

        /// <summary>
        /// Generates a challenge wrapped in CMS for remote authentication.
        /// </summary>
        /// <returns>Challenge message as CMS.</returns>
        private byte[] CreateChallenge()
        {
            var msg = new Challenge()
            {
                Version = 1,
                Timestamp = GetTimestamp(),
                Nonce = _nonceH = CreateNonce(),
                Verify =
                        ("server"
                            .ToUTF8()
                            .Concat(_nonceH, _nonceC)
                            .ToSHA256()
                        )
            };

            var v = Encode(msg);

            // The challenge is signed but not encrypted, because the host has no client
            // certificate yet.
            return WrapCms(v, HostCertificate, null);
        }
        /// <summary>
        /// Decodes the message containing the response and returns the ticket message.
        /// </summary>
        /// <param name="input">Input bytes from peer.</param>
        /// <returns>Ticket message wrapped in CMS.</returns>
        private byte[] ValidateResponse(byte[] input)
        {
            IContingentAccessTicket class4ticket = null;
            X509Certificate2 clientcert = null;

            IContingentTicketProvider provider;

            // When the host does not provide tickets itself, a default provider is used and a
            // warning is logged.
            if ((provider = Host as IContingentTicketProvider) == null)
            {
                Trace(false, LogSeverity.warning, "R5241-08: using default CAT provider.");
                provider = new AccessTicketProvider();
            }

            var v = UnWrapCms(input, sinfos =>
            {
                // Only the first signer is considered. If it is refused, clientcert stays null and
                // the check that follows fails.
                if (Host.Validate(sinfos[0].Certificate, "contingent-client"))
                {
                    clientcert = sinfos[0].Certificate;
                }
            },
            HostCertificate);

            Check(clientcert != null, "E4760-24: client certificate unavailable.");

            this.Decode<Response>(v, out Response w);
            _secretC = w.Secret;

            Trace(
                ShowIO,
                "W4760-22: CUBE authentication P4759 ----> response:",
                ObjectDebugFormatter.ToDebugString(w),
                v.ToPrettyString()
                );

            // Uses the reverse labelling of the challenge: "client" followed by the client nonce
            // and then the host nonce.
            var expected = "client"
                .ToUTF8()
                .Concat(_nonceC, _nonceH)
                .ToSHA256();

            Check(
                w.Verify != null && CryptographicOperations.FixedTimeEquals(w.Verify, expected),
                "E4760-25: response verification failed."
                );

            var t = new Ticket()
            {
                Version = 1,
                Timestamp = GetTimestamp(),
                Secret = _secretH = CreateNonce()
            };

            class4ticket = provider.AcquireTicket(w.AccessTicket, Host, HostCertificate, clientcert);

            // The ticket is encoded before its signatures are checked, but the encoded bytes are
            // sent only if the check passes.
            t.AccessTicket = AccessTicketSerializer.EncodeTicket(class4ticket);

            if (!class4ticket.ValidateSignatures(k => Host.Lookup(k)))
            {
                throw new ApplicationException("E4764-08: access-ticket signature invalid.");
            }

            // Registering with role 1 produces the access token and lifetime that are sent back to
            // the client.
            var n = Host.Register(class4ticket, null, 1);

            t.AccessToken = n.AccessToken;
            t.TokenTTL = n.TTL;

            Trace(
                ShowIO,
                "W4760-22: CUBE authentication P4759 <---- ticket:",
                ObjectDebugFormatter.ToDebugString(class4ticket)
                );

            var x = this.Encode(t);

            // The ticket is encrypted to the client certificate that was accepted from the
            // response signer.
            return WrapCms(x, HostCertificate, clientcert);
        }
    }
}
