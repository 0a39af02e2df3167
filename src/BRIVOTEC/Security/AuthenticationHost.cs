using BRIVOTEC.Consensus;
using BRIVOTEC.Contingent;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Security.Abstract;
using BRIVOTEC.Security.Data;
using BRIVOTEC.Security.P4759;
using Common;
using Common.Stateful;
using Common.X509;
using Serialization.BER;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace BRIVOTEC.Security
{
    // Glossary of identifiers:
    // 
    // TicketProvider: Object used to create an instance of a complete Access Ticket.
    // Parent: The parent AuthenticationHost associated with an object.
    // Host: A synonym for Parent.

    internal class AuthenticationHost : StatefulObject, IAuthenticationProtocolHost, ICertificateKeyMap
        , IContingentTicketProvider
    {
        public override string ToString() { return base.ToString() + "(" + Node.ID.ToString() + ")"; }

        /// <summary>
        /// Certificate map provides access to certificate contents given a key.
        /// Note that this is a different key from the KeyIdentifier.  The CertificateKey was chosen
        /// for internal efficiency and consensus agreement.
        /// </summary>
        public X509CertificateKeyMap CertMap { get; }
        
        // Sessions are transiently running instances of the Zero Knowledge protocol,
        // indexed by the upper layer session identification.
        readonly Dictionary<string,SessionEntry> _sessions;

        // Tickets are indexed by 160-bit secret.
        readonly Dictionary<byte[],TicketEntry> _tickets;

        // Host certificate is a unique one generated at launch.
        readonly Lazy<X509Certificate2> _hostcertificate;

        // The Authentication module is also the repository for tokens
        readonly Dictionary<byte[],TicketEntry> _tokens;

        // The ticket provider may become contingent on need-to-know
        readonly Lazy<IContingentTicketProvider> _ticketprovider;

        protected X509Certificate2 HostCertificate => _hostcertificate.Value;

        protected IConsensusNode Node { get; }

        protected IContingentTicketProvider TicketProvider => _ticketprovider.Value;
        
        public AuthenticationHost(IConsensusNode node)
        {
            Node = node;

            CertMap = new X509CertificateKeyMap();
            _sessions = new Dictionary<string,SessionEntry>();
            _hostcertificate = new Lazy<X509Certificate2>(ValidateHostCertificate);
            _tickets = new Dictionary<byte[],TicketEntry>(new ByteArrayComparer());
            _tokens = new Dictionary<byte[],TicketEntry>(new ByteArrayComparer());
            _ticketprovider = new Lazy<IContingentTicketProvider>(ValidateTicketProvider);
        }

        /// <summary>
        /// Implements a per-session protocol state.
        /// </summary>
        class SessionEntry
        {
            public SessionEntry(AuthenticationHost parent, string sessionkey)
            {
                Parent = parent;
                SessionKey = sessionkey;
                _protocol = new Lazy<IAuthenticationProtocol>(() => Parent.CreateProtocolDriver(ProtocolID));
            }

            public AuthenticationHost Parent { get; }

            readonly Lazy<IAuthenticationProtocol> _protocol;

            public IAuthenticationProtocol Protocol => _protocol.Value;

            public int ProtocolID { set; get; }

            public string SessionKey { get; }
        }

        class TicketEntry
        {
            public TicketEntry(AuthenticationHost host, IContingentAccessTicket ticket)
            {
                Host = host;
                Ticket = ticket;
                _token = new Lazy<AccessTokenInfo>(ValidateToken);
            }

            private AccessTokenInfo ValidateToken()
            { return Host.CreateAccessToken(this); }

            public AuthenticationHost Host { get; }
            
            public IContingentAccessTicket Ticket { get; }

            readonly Lazy<AccessTokenInfo> _token;

            public AccessTokenInfo Token => _token.Value;
        }

        // DIAGNOSTIC FACILITIES
        #region Diagnostic facilities

        // Diagnostic showing the protocol frames received and sent.
        protected bool ShowIO => ClassTrace.IsTraceEnabled(typeof(P4759IOTraceFlag));

        // Diagnostic showing that displays voluminous certificate contents.
        protected bool ShowX509 => false;

        // Diagniostic showing allocated tokens and their tickets.
        protected bool ShowTokens => false;

        // Diagnostic showing allocated tickets.
        protected bool ShowTickets => false;
        
        // Diagnostic showing allocated session information.
        protected bool ShowSession => false;
        
        /// <summary>
        /// Consume a task exception and write to global error.
        /// </summary>
        protected void CheckTaskException(Task task)
        {
            Exception e = task.Exception;
            if (e != null)
            {
                e = e.PruneToSignificant();
                Warning(true, "W4759-10: CUBE authentication FATAL error: " + e.Message, e);
            }
        }
        #endregion

        /// <summary>
        /// Make a certificate consisting of the public key and other node attributes.
        /// </summary>
        private X509Certificate2 ValidateHostCertificate()
        {
            var name = Node.InstanceCertificate.Subject;
            var cert = CreateX509Certificate(name);
            Trace(ShowX509, "M4760-15: CUBE authenticator using certificate " + 
                cert.Subject.Quote() + ".");
            CertMap.Insert(cert);

            CUBESecurityMonitor.Report(SecurityEventCode.NodeAuthCertCreate, cert);
            return cert;
        }

        private IContingentTicketProvider ValidateTicketProvider()
        { return new HostTicketProvider(this); }

        /// <summary>
        /// Subclass for providing contingent parameters for tickets.
        /// </summary>
        class HostTicketProvider : AccessTicketProvider
        {
            public HostTicketProvider(AuthenticationHost host)
            { Parent = host; }

            public  AuthenticationHost Parent { get; }

            protected override void OnTicketCreateBefore(AccessTicketParameters p)
            {
                base.OnTicketCreateBefore(p);
                p.Quota = new QuotaAssertion
                {
                    Quota = 1000000L,
                    Capacity = 10000000000L,
                };
            }

            protected override void OnTicketAcquired(IContingentAccessTicket accessticket, bool created)
            {
                Parent.Node.RegisterTicket(accessticket);
            }
        }

        /// <summary>
        /// Technology-specific creator of the CertificateRequest object, given a subject
        /// whose network name and RSA public key fill the request.
        /// The name is formatted in the style of an X.500 distinguished name;
        ///   for example:  "CN=node1,O=contingent1"
        /// </summary>
        private CertificateRequest CreateCertificateRequest(Subject subject)
        {
            var name = $"CN={subject.NetworkName},O={Node.Contingent.ContingentName}";
            CertificateRequest request;
            if (subject.PublicKey.KeyObject is RSA rsa)
                request = new CertificateRequest(name, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            else throw new NotSupportedException("E4760-13: CUBE authentication key [" + subject.PublicKey.KeyObject + "].");
            return request;
        }

        /// <summary>
        /// Combine a certificae request and private key to create a certificate.
        /// If no issuer is provided, the certificate is self-signed.
        /// </summary>
        private X509Certificate2 CreateX509Certificate(Subject subject, X509Certificate2 issuer = null)
        {
            var request = CreateCertificateRequest(subject);
            var startdate = DateTimeOffset.UtcNow;
            var enddate = startdate.AddDays(30);

            X509Certificate2 cert;
            if (issuer == null)
            {
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 1, true));
                cert = request.CreateSelfSigned(startdate, enddate);
            }
            else
            {
                if (issuer.NotAfter < enddate)
                    enddate = issuer.NotAfter;
                cert = request.Create(issuer, startdate, enddate, AccessTokenFactory.CreateNonce(8, true));
            }
            return cert;
        }

        private X509Certificate2 CreateNodeValidationCertificate(Subject subject)
        {
            var cert = CreateX509Certificate(subject, HostCertificate);
            Trace(ShowX509, "M4765-13: CUBE authentication C4765 certificate created:",
                cert.RawData.ToPrettyString());
            CertMap.Insert(cert);
            CUBESecurityMonitor.Report(SecurityEventCode.NodeValCertCreate, cert);
            return cert;
        }

        private IAuthenticationProtocol CreateProtocolDriver(int protocolid)
        {
            IAuthenticationProtocol protocol;
            if (protocolid == 0)
                protocol = new P4759AuthServer(this, HostCertificate);
            else throw new NotSupportedException("E4750-08: CUBE authentication protocol " + protocolid + " was not supported.");
            return protocol;
        }
        
        /// <summary>
        /// Create a single token for an active ticket, and hold it for later transactions.
        /// </summary>
        private AccessTokenInfo CreateAccessToken(TicketEntry entry)
        {
            var token = AccessTokenFactory.CreateAccessToken(entry.Ticket);
            Trace(ShowTokens, "M4764-05: CUBE authentication TOKEN created "
                + token.AccessToken.To20String() + " at " + Node.Address + ":", token.ToDebugString());
            lock (_tokens)
                _tokens.Add(token.AccessToken, entry);
            return token;
        }

        /// <summary>
        /// Implementation of ICertificateKeyMap, indirectly provides certficates to the protocol driver.
        /// </summary>
        X509Certificate2 ICertificateKeyMap.Lookup(string keyid)
        {
            var cert = CertMap.Lookup(keyid);
            if (cert == null)
            {
                var name = Node.CS.GetOtherNodeCert4765(keyid, null);
                if (name != null)
                    cert = CreateNodeValidationCertificate(name);
            }
            return cert;
        }

        /// <summary>
        /// Implementation of ICertificateKeyMap, indirectly provides certificates to the protocol driver.
        /// </summary>
        bool ICertificateKeyMap.Insert(X509Certificate2 cert)
        { return CertMap.Insert(cert); }

        /// <summary>
        /// Registration method concludes the Authentication protocol.  Assume it was successful.
        /// This means the caller has a cryptographically assured server certificate by this point.
        /// </summary>
        AccessTokenInfo IAuthenticationProtocolHost.Register(IContingentAccessTicket ticket, AccessTokenInfo token, int options)
        {
            AccessTokenInfo result = null;
            var entry = GetTicketEntry(ticket);
            Trace(ShowTickets, "W4762-09: CUBE authentication TICKET " + ticket.TicketKey.To20String() + " registered:",
                ticket.ToDebugString(), result.ToDebugString());
            result = entry.Token;
            Node.Database.CertificateRegister(GetCertificateParameters(ticket));
            return result;
        }

        bool IAuthenticationProtocolHost.Validate(X509Certificate2 cert, string purpose)
        {
            var status = false;
            Warning(false, "W4762-10: TODO: validate certificate " + cert.Subject.Quote() 
                + " for purpose " + purpose + ".");
            switch (purpose)
            {
                case "consensus-member":
                case "contingent-member":
                    CUBESecurityMonitor.Report(SecurityEventCode.NodeCertCheck, cert);
                    status = true;
                    break;
                case "contingent-client":
                    CUBESecurityMonitor.Report(SecurityEventCode.ClientCertCheck, cert);
                    // A self-signed certificate names its holder by its key; any other names its
                    // holder as its issuer vouches, so the issuer must chain to a trusted root.
                    using (var chain = new X509Chain())
                    {
                        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                        status = cert.IsSelfSigned() || chain.Build(cert);
                    }
                    break;
            }
            return status;
        }

        IContingentAccessTicket IContingentTicketProvider.AcquireTicket(
            byte[] encodedticket, IAuthenticationProtocolHost host, X509Certificate2 hostcert, X509Certificate2 clientcert)
        {
            var ticket = TicketProvider.AcquireTicket(encodedticket, host, hostcert, clientcert);
            return ticket;
        }

        /// <summary>
        /// Async entry point, it receives a relay message and returns the response message.
        /// </summary>
        public async Task<RelayMessage> ReceiveMessage(RelayMessage input)
        {
            var session = GetSession(input);
            var output = CreateResponseMessage(input);
            await TransactWork(session, input, output);
            return output;
        }
        
        /// <summary>
        /// Lookup the ticket by access token.
        /// </summary>
        public IContingentAccessTicket LookupTicket(byte[] accesstoken)
        {
            IContingentAccessTicket result = null;
            lock (_tokens)
            {
                if (_tokens.TryGetValue(accesstoken, out var entry))
                    result = entry.Ticket;
                else Warning(true, "W4767-05: CUBE token " + accesstoken.To20String()
                    + " at " + Node.Address + " was not found.");
            }
            return result;
        }

        /// <summary>
        /// Implements transaction processing by the Host object,
        /// including session protocol instantiation and garbage collection.
        /// </summary>
        private async Task TransactWork(SessionEntry session, RelayMessage input, RelayMessage output)
        {
            var terminate = false;
            AuthenticationFrame request;

            // read the next authentication frame. - deserialize the request
            using (var buffer = new MemoryStream())
            {
                await input.Body.CopyToAsync(buffer);
                buffer.Position = 0L;
                request = AuthenticationSerializer.Deserialize(buffer);
            }
            Trace(ShowIO, "M4760-05: CUBE authentication P4759 ---->", request.ToDebugString());

            // create the response frame
            var protocolid = request.ProtocolID;
            session.ProtocolID = protocolid;
            var response = new AuthenticationFrame();
            response.ProtocolID = request.ProtocolID;

            // invoke transaction method on protocol driver
            try
            {
                var protocol = session.Protocol;
                response.ProtocolData = protocol.Transact(request.ProtocolData);
                response.Disposition = (int)AuthenticationDisposition.Ok;
                terminate = protocol.IsCompleted;
            }
            catch (Exception e)
            {
                e = e.PreserveStackTrace();
                Warning(true, "W4760-12: CUBE authentication HOST error: " + e.Message, e);
                response.Disposition = (int)AuthenticationDisposition.Failed;
                response.ErrorMessage = e.ToSummaryString();
                terminate = true;
            }

            // serialize the response frame and send back to client.
            Trace(ShowIO, "M4760-05: CUBE authentication P4759 <----", response.ToDebugString());
            using (var buffer = new MemoryStream())
            {
                AuthenticationSerializer.Serialize(response, buffer);
                buffer.Position = 0L;
                await buffer.CopyToAsync(output.Body);
            }
            await output.Body.FlushAsync();

            // remove the session context if the authentication protocol is terminating
            if (terminate)
                ClearSession(session);
        }

        /// <summary>
        /// Lookup the active session entry for the origin/session.
        /// </summary>
        private SessionEntry GetSession(RelayMessage input)
        {
            var key = new[] { input.Sender.SAddress, input.Session.ToString() }.ToSeparatorList();
            SessionEntry session;
            lock (_sessions)
            {
                if (!_sessions.TryGetValue(key, out session))
                {
                    session = new SessionEntry(this, key);
                    _sessions.Add(key, session);
                    Trace(ShowSession, "M4765-10: CUBE authentication SESSION " + key.To20String() + " created.");
                }
            }
            return session;
        }

        /// <summary>
        /// Remove a protocol context from the session collection.
        /// </summary>
        private void ClearSession(SessionEntry session)
        {
            lock (_sessions)
            {
                if (_sessions.Remove(session.SessionKey))
                    Trace(ShowSession, "M4765-10: CUBE authentication SESSION " + session.SessionKey.To20String() + " cleared.");
            }
        }

        /// <summary>
        /// Create a response message preforming basic header correction.
        /// </summary>
        private RelayMessage CreateResponseMessage(RelayMessage input)
        {
            var newmsg = new RelayMessage
            {
                Sender = input.Recipient,
                Recipient = input.Sender,
                RequestTimestamp = input.Timestamp,
                Session = input.Session,
                Type = input.Type,
            };
            return newmsg;
        }

        /// <summary>
        /// Implementation detail returns the certificate of the holder,
        /// replacing the undefined client certificate if present.
        /// </summary>
        private DRATAVEL.Data.CertificateParameters GetCertificateParameters(IContingentAccessTicket ticket)
        { return DRATAVEL.Converters.CertificateConverter.GetCertificateParameters(ticket.ClientCertificate); }

        private TicketEntry GetTicketEntry(IContingentAccessTicket ticket)
        {
            var key = ticket.TicketKey;
            TicketEntry entry;
            lock (_tickets)
            {
                if (!_tickets.TryGetValue(key, out entry))
                {
                    entry = new TicketEntry(this, ticket);
                    _tickets.Add(key, entry);
                }
            }
            return entry;
        }
    }
}
