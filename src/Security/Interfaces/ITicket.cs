/*
 * Ticket contract exposing a unique byte identifier, a realm, the authenticated names, and the
 * certificates and signatures it carries.
 */
using Security.Interfaces.Certificates;
using Security.Tickets;

namespace Security.Interfaces {
    /// <summary>
    /// Provides a ticket interface
    /// </summary>
    public interface ITicket {
        byte[] Unique { get; }

        string Realm { get; }

        AuthenticatedName[] AuthenticatedNames { get;  }
        
        TicketCertificate[] Certificates { get; }

        TicketSignature[] Signatures { get; }
    }
}
