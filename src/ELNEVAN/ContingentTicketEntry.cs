/*
 * Gets one access ticket per client certificate by authenticating that certificate on the parent's
 * client node. The work starts on the first read of Ticket, not in the constructor. After that,
 * every reader shares the same task.
 */
using BRIVOTEC.Consensus.Client;
using BRIVOTEC.Consensus.Client.Operations;
using BRIVOTEC.Exceptions;
using BRIVOTEC.Security;
using BRIVOTEC.Security.Data;
using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace ELNEVAN
{
    internal class ContingentTicketEntry
    {
        public X509Certificate2 ClientCertificate { get; }
        public ELNEVANContingentEntry Parent { get; }
        public Task<IContingentAccessTicket> Ticket => _ticket.Value;

        private readonly Lazy<Task<IContingentAccessTicket>> _ticket;
        public ContingentTicketEntry(ELNEVANContingentEntry parent, X509Certificate2 cert)
        {
            Parent = parent;
            ClientCertificate = cert;
            // Lazy with a factory only uses the default thread-safe mode, so ValidateTicket runs
            // at most once even under concurrent reads, and every caller gets its result,
            // including a failure.
            _ticket = new(ValidateTicket);
        }

        private async Task<IContingentAccessTicket> ValidateTicket()
        {
            IClientSecurityContext ctx = new ClientSecurityContext(ClientCertificate);
            AuthOperation authenticate = new(ctx);
            IContingentAccessTicket ticket;

            // The parent's ClientNode task has to finish before the authentication can run on that
            // node. TicketReceived is read only after Execute has completed.
            await (await Parent.ClientNode).Execute(authenticate);
            ticket = authenticate.TicketReceived!;
            CUBESecurityMonitor.Report(SecurityEventCode.AccessTicketReceive, ticket, this);

            return ticket;
        }
    }
}
