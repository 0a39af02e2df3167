/*
 * Runs a client authentication exchange with a node chosen from Destination and keeps the ticket
 * and access token it grants. On the first transaction pass the protocol produces opening data,
 * which travels as an AuthenticationFrame inside a relay message. Each relay response is decoded
 * on a worker task and fed back into the protocol; the result is either answered to its sender or,
 * when the protocol returns no data, ends the operation in Succeeded. The protocol calls back into
 * Register to hand over ticket and token, and uses ICertificateKeyMap for certificate lookups
 * backed by CertMap.
 */
using DRATAVEL;
using BRIVOTEC.Consensus.Client.Operations.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Security;
using BRIVOTEC.Security.Abstract;
using IAuthenticationProtocolHost = BRIVOTEC.Security.IAuthenticationProtocolHost;
using BRIVOTEC.Security.Data;
using BRIVOTEC.Security.P4759;
using DRATAVEL.Security;
using DORLERIA.Security;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using Common;
using System.IO;

namespace BRIVOTEC.Consensus.Client.Operations
{
    public class AuthOperation : Operation, IAuthenticationProtocolHost, ICertificateKeyMap
    {
        /// <summary>
        /// Message type used for every outgoing relay, taken from the AuthenticateRequest code.
        /// </summary>
        private static readonly MessageType MT = new MessageType((ushort)DRATAVEL.Network.MessageType.AuthenticateRequest);
        /// <summary>
        /// Sent as ProtocolData when the protocol has no bytes, so frames built here never carry
        /// null data.
        /// </summary>
        protected static readonly byte[] NoData = new byte[0];
        private readonly Lazy<IAuthenticationProtocol> _protocol;
        private readonly Lazy<X509Certificate2> _certificate;

        protected X509CertificateKeyMap CertMap { get; }
        private X509Certificate2 ClientCertificate => _certificate.Value;
        public NetworkAddress Destination { get; set; }
        public override bool IsTicketRequired => false;
        public override string OperationName => "AUTH";
        private IAuthenticationProtocol Protocol => _protocol.Value;
        public int ProtocolID { get; set; }
        protected NetworkAddress Target { get; private set; }
        public IContingentAccessTicket TicketExisting { set; get; }
        public IContingentAccessTicket TicketReceived { get; private set; }
        public AccessTokenInfo TokenReceived { get; private set; }

        public AuthOperation(IClientSecurityContext security)
        {
            this.Security = security ?? throw new ArgumentNullException();
            _protocol = new Lazy<IAuthenticationProtocol>(ValidateProtocol);
            _certificate = new Lazy<X509Certificate2>(ValidateCertificate);
            CertMap = new X509CertificateKeyMap();
        }

        protected override bool ShowIO => false;

        /// <summary>
        /// Throws ApplicationException with the given message, or a generic CHECK message, when the
        /// condition is false; inside ReceiveMessage the catch turns this into SetFailed.
        /// </summary>
        private void Check(bool condition, string message = null) // temporary code
        {
            if (!condition)
                throw new ApplicationException(message ?? "E4760-03: CUBE operation AUTH failed CHECK.");
        }

        /// <summary>
        /// Continuation for the receive task: a faulted task is logged as a warning and fails the
        /// operation with its AggregateException.
        /// </summary>
        private void CheckTask(Task t) // temporary code
        {
            var ex = t.Exception;
            if (ex != null)
            {
                Warning(ShowVerbose, "W4760-02: CUBE operation AUTH task failed:", ex);
                SetFailed(ex);
            }
        }

        /// <summary>
        /// Runs on first access to Protocol, so ProtocolID and TicketExisting must be set before
        /// the first transaction pass. ID 0 builds the P4759 client with this host, the client
        /// certificate and the existing ticket; any other ID throws NotSupportedException.
        /// </summary>
        private IAuthenticationProtocol ValidateProtocol()
        {
            IAuthenticationProtocol authenticationProtocol;
            if (this.ProtocolID == 0)
                authenticationProtocol = new P4759AuthClient(this, ClientCertificate, TicketExisting);
            else
                throw new NotSupportedException($"E4760-06: CUBE operation AUTH protocol" + this.ProtocolID.ToString() + $" was not supported.");
            return authenticationProtocol;
        }

        private X509Certificate2 ValidateCertificate()
        {
            // The client certificate is also stored in CertMap, so lookups made through
            // ICertificateKeyMap can find it.
            var cert = Security.GetCertificate();
            CertMap.Insert(cert);
            return cert;
        }

        X509Certificate2 ICertificateKeyMap.Lookup(string keyid) => CertMap.Lookup(keyid);
        bool ICertificateKeyMap.Insert(X509Certificate2 cert) => CertMap.Insert(cert);

        /// <summary>
        /// Callback from the protocol. Without a ticket, the existing one is reused and must be
        /// set; a new ticket must be valid and hold a client certificate. The token must be
        /// non-null, a failed check throws ApplicationException, and otherwise null is returned.
        /// </summary>
        AccessTokenInfo IAuthenticationProtocolHost.Register(IContingentAccessTicket ticket, AccessTokenInfo token, int options)
        {
            if (ticket == null) // ticket optional (not given for simple authentication)
            {
                Check(TicketExisting != null);
                this.TicketReceived = TicketExisting;
            }
            else
            {// received ticket must check out
                Check(ticket.IsValid);
                Check(ticket.ClientCertificate != null);
                this.TicketReceived = ticket;
            }

            Check(token != null);
            this.TokenReceived = token;
            return null;
        }

        bool IAuthenticationProtocolHost.Validate(X509Certificate2 cert, string purpose)
        {
            Warning(false, $"W4763-06: TODO: validate certificate {cert.Subject.Quote()} for purpose {purpose}.");
            return true;
        }

        protected override void OnTransactBefore()
        {
            base.OnTransactBefore();

            switch (this.State)
            {
                // SendCommitment runs before the move to Working; relay responses are only decoded
                // once Working is set.
                case Operation.Initial _:
                    SendCommitment();
                    SetState(new Working());
                    break;
                default:
                    break;
            }
        }

        protected override void OnTransact(Message message)
        {
            var handled = false;

            switch (this.State)
            {
                case Working when message is RelayMessage relay && relay.IsResponse:
                    // Decoding awaits the relay body, so it runs on a task rather than in this
                    // handler, and CheckTask fails the operation if that task faults. Handled
                    // messages are not passed to the base.
                    Task.Factory.StartNew(() => ReceiveMessage(relay)).ContinueWith(CheckTask);
                    handled = true;
                    break;
                default:
                    break;
            }

            if (!handled)
                base.OnTransact(message);
        }

        private async void SendAuthRequest(NetworkAddress target, byte[] data = null)
        {
            RelayMessage relay = new RelayMessage
            {
                Type = MT,
                Recipient = target
            };

            // build and transmit request message
            var request = new AuthenticationFrame
            {
                ProtocolID = this.ProtocolID,
                ProtocolData = data ?? NoData,
            };

            Trace(ShowIO, $"M4760-01: CUBE operation AUTH <---- in state [{State}]", request.ToDebugString(), request.ProtocolData.ToHexDump());
            // The frame is serialized into the relay body before Send, and the body is flushed
            // after the message has been handed over.
            AuthenticationSerializer.Serialize(request, relay.Body);

            Send(relay);
            await relay.Body.FlushAsync();
        }

        private void SendCommitment()
        {
            // Target is fixed here from Destination; later replies go to the sender of each
            // response instead.
            this.Target = Context.SelectNode(Destination); // choose a device (or first of a list of devices) and connect to it; note: in the future this might be the contingent, or a relay
            // A null input asks the protocol for its opening data; this is the first access to
            // Protocol and so builds it.
            var data = (Protocol).Transact(null);
            SendAuthRequest(Target, data);
        }

        private async void ReceiveMessage(RelayMessage relay)
        {
            MemoryStream buffer = null;
            AuthenticationFrame request;
            byte[] response = null;
            try
            {
                // the buffer can grow a bit; coalesce the incoming bytes from the network so we can decode it
                buffer = new MemoryStream();
                await relay.Body.CopyToAsync(buffer);
                buffer.Position = 0;

                request = AuthenticationSerializer.Deserialize(buffer);
                Trace(ShowIO, $"M4760-01: CUBE operation AUTH ----> in state [{State}]", request.ToDebugString(), request.ProtocolData.ToHexDump());
                Check(request.ProtocolID == this.ProtocolID, "E4760-04: CUBE operation AUTH protocol mismatch.");

                // A Failed bit in Disposition aborts with the host's error text, or a generic one
                // when none is given.
                if ((request.Disposition & (int)AuthenticationDisposition.Failed) != 0)
                    throw new ApplicationException(request.ErrorMessage ?? $"E4760-11: CUBE authentication error.");

                // The protocol turns the received data into the next outgoing bytes; null means it
                // has nothing more to send.
                response = Protocol.Transact(request.ProtocolData);
                if (response != null)
                {
                    Trace(ShowIO, $"M4760-01: CUBE operation AUTH <---- in state [{State}]", response.ToDebugString());
                    
                    SendAuthRequest(relay.Sender, response);
                }
                else // done if no data
                {
                    // Completion requires that Register has already stored a ticket; otherwise
                    // Check throws and the operation fails.
                    Check(TicketReceived != null);
                    // PROTOCOL COMPLETE
                    var remote = Protocol.RemoteCertificate;
                    Trace(ShowVerbose, LogSeverity.information, $"M5235-17: CUBE contingent access-ticket received{(remote != null ? " from " + remote.ExtractUserName().Quote() : null)}:", TicketReceived.ToDebugString());
                    SetState(new Succeeded());
                }
            }
            catch (Exception x)
            {
                // The pruned exception is both logged and used to fail the operation; finally
                // disposes the buffer on every path.
                x = x.PruneToSignificant();
                Warning(true, $"W4760-16: CUBE operation AUTH protocol error: {x.Message}", x);
                SetFailed(x);
            }
            finally
            {
                buffer?.Dispose();
            }
        }

        private class Working : Operation.StateBase { }
    }
}
