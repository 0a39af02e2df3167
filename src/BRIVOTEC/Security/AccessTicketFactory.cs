using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Common;
using BRIVOTEC.Security.Data;
using BRIVOTEC.Security.Exceptions;
using Serialization.BER;

namespace BRIVOTEC.Security
{
    /// <summary>
    /// Creation of contingent access-tickets.
    /// </summary>
    public static class AccessTicketFactory
    {
        #region Static members

        /// <summary>
        /// Checked on every read, so enabling tracing for this class at run time takes effect on
        /// the next ticket without a restart.
        /// </summary>
        static bool Verbose
        {
            get
            {
                return ClassTrace.IsTraceEnabled(typeof(AccessTicketFactory));
            }
        }

        /// <summary>
        /// Creates a new contingent access-ticket structure.
        /// </summary>
        /// <param name="p">Parameters for ticket creation.</param>
        /// <returns>Contingent access-ticket structure.</returns>
        public static IContingentAccessTicket CreateTicket(AccessTicketParameters p)
        {
            // The node starts as the TBS sequence and later gains the signature set as its final
            // element, so the order of the additions below is the wire order.
            BERNode node;
            IContingentAccessTicket ticket;
            X509Certificate2 certificate = p.ClientCertificate;
            X509Certificate2 signer = p.HostCertificate;

            // contingent name of the signer certificate
            string contengentname = CubeNetSecurityConverter.GetContingentName(signer, true);
            // Falls back to the signer's qualified user name when the signer certificate carries
            // no contingent name.
            contengentname = contengentname ?? CubeNetSecurityConverter.GetQualifiedUserName(signer);        

            // qualified user name of the client certificate
            string username = CubeNetSecurityConverter.GetQualifiedUserName(certificate);

            // create the ASN.1 TBS data;
            node = BERNode.CreateSequence();
            // Leading version integer; DecodeTicket skips element 0 and starts reading at element
            // 1, so it must stay first.
            node.Nodes.Add(BERNode.CreateSignedInteger(1L));
            node.Nodes.Add(BERNode.CreateUTF8String(contengentname));
            node.Nodes.Add(BERNode.CreateUTF8String(username));            
            // The client's SubjectPublicKeyInfo is copied from its certificate rather than
            // re-encoded.
            node.Nodes.Add(EncodePublicKey(p.ClientCertificate));
            // Ticket time and signature time are the same timestamp value.
            node.Nodes.Add(BERNode.CreateGeneralizedTime(p.Timestamp));            

            // add optional groupnames
            string[] groupnames = p.GroupNames as string[];
            // An empty group array is left out entirely, so a decoded ticket cannot tell empty
            // from absent.
            if (groupnames != null && groupnames.Any())
            {
                // Groups must precede the quota, and both must precede the signature set, because
                // GetTicketTbs rebuilds the signed bytes in this same order.
                node.Nodes.Add(AccessTicketSerializer.EncodeGroupNames(groupnames));
            }

            // add optional quota constraint
            QuotaAssertion quota = p.Quota;
            if (quota != null)
            {
                node.Nodes.Add(AccessTicketSerializer.EncodeQuota(quota));
            }

            // create the signature object
            var signature = AccessTicketSerializer.SignTicket(node.Nodes, signer, p.Timestamp);

            // append the set of signatures to the tbs nodes
            node.Nodes.Add(BERNode.CreateSetOf(new[] { AccessTicketSerializer.EncodeSignature(signature) }));

            // construct signed contingent ticked
            ticket = AccessTicketSerializer.DecodeTicket(node.GetOuterBytes(), null, certificate);

            // submit a debug message
            if (Verbose)
            {
                // Logged only when tracing is enabled; the ticket is formatted into the log entry.
                Log.Create(LogSeverity.network).WithHeader($@"M4765-14: CUBE contingent TICKET created signer {signature.KeyIdentifier.To20String()}:").WithFormattedData(ticket).Submit();
            }

            // Decoding with a null lookup skips signature validation; the ticket returned is the
            // one just signed here.
            return ticket;
        }

        static BERNode EncodePublicKey(X509Certificate2 cert)
        {
            // Element 6 of tbsCertificate is subjectPublicKeyInfo in the X.509 layout, which holds
            // only when the version field [0] is present, as in v3 certificates.
            return BERNode.Parse(cert.RawData).Nodes[0].Nodes[6];
        }

        #endregion        
    }

    /// <summary>
    /// Base class for contingent access-ticket factories.
    /// </summary>
    /// <remarks>
    /// An access-ticket factory is created per each 
    /// host-pay session and used for creation of access-tickets.
    /// </remarks>
    public class AccessTicketProvider : IContingentTicketProvider
    {
        /// <summary>
        /// Constructs an access-ticket factory.
        /// </summary>
        public AccessTicketProvider()
        {
        }

        /// <summary>
        /// Acquires an access-ticket that authenticates the client to the host.
        /// </summary>
        /// <param name="existing">Encoded contingent access-ticket pressented to
        /// the host at an earlier stage. Null if no ticket were presented.</param>
        /// <param name="host">Host session.</param>
        /// <param name="hostcert">Host certificate.</param>
        /// <param name="client">Client certificate.</param>
        /// <returns>Decoded contingent access-ticket structure.</returns>
        public IContingentAccessTicket AcquireTicket(byte[] existing, IAuthenticationProtocolHost host, X509Certificate2 hostcert, X509Certificate2 client)
        {
            // Tells the subclass hook whether the ticket is new or was presented earlier.
            bool created = false;
            IContingentAccessTicket ticket;

            // Any non-null array, including an empty one, goes to validation and never to
            // creation.
            if (existing != null)
            {
                // Decoding with the host lookup validates every signature; the supplied client
                // certificate replaces a store lookup for the user key.
                ticket = ValidateExistingTicket(host, existing, client);                
            }
            else
            {
                // the client did not provide an access ticket create a new one
                ticket = CreateNewTicket(hostcert, client);
                // Only newly created tickets are reported to the security monitor.
                created = true;
            }

            // report to subclass
            OnTicketAcquired(ticket, created);

            return ticket;
        }

        /// <summary>
        /// Invoked just before the ticket factory creates a ticket.
        /// </summary>
        /// <param name="p">Ticket factory parameters.</param>
        /// <remarks>Subclass to customize the information in the struct.</remarks>
        protected virtual void OnTicketCreateBefore(AccessTicketParameters p)
        {

        }

        /// <summary>
        /// Invoked just after the access ticket has been acquired.
        /// </summary>
        /// <param name="accessticket">Decoded contingent access-ticket structure.</param>
        /// <param name="created">Whether a new ticket was created.</param>
        /// <remarks>Subclass for tracking of host-pay sessions.</remarks>
        protected virtual void OnTicketAcquired(IContingentAccessTicket accessticket, bool created)
        {

        }

        IContingentAccessTicket ValidateExistingTicket(IAuthenticationProtocolHost host, byte[] existing, X509Certificate2 clientcert)
        {
            try
            {
                return AccessTicketSerializer.DecodeTicket(existing, host.Lookup, clientcert);
            }
            catch (Exception e)
            {
                // Every decode or validation failure, whether parsing, a missing signer or an
                // unsupported key algorithm, surfaces as a single AccessTicketException with the
                // cause kept as inner exception.
                throw new AccessTicketException("W4765-17: existing ticket validation failed.", e); 
            }
        }

        IContingentAccessTicket CreateNewTicket(X509Certificate2 host, X509Certificate2 client)
        {
            AccessTicketParameters p = new AccessTicketParameters();
            // A unique time source keeps two tickets created at once from sharing a timestamp, and
            // so from sharing signature tbs data.
            p.Timestamp = UniqueTimeSource.GetUniqueTime();            
            p.ClientCertificate = client;
            p.HostCertificate = host;
            
            // Runs after the defaults are set, so a subclass can override the timestamp or
            // certificates as well as add groups or a quota.
            OnTicketCreateBefore(p);   // default, allow subclasses to customize the parameters

            IContingentAccessTicket ticket = AccessTicketFactory.CreateTicket(p);

            // track the access-ticket
            CUBESecurityMonitor.Report(SecurityEventCode.AccessTicketCreate, ticket, null);

            return ticket;
        }
    }
}
