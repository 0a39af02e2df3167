/*
 * Base for ticket signing and validation that builds the bytes a signature covers. These are the
 * ticket's unique bytes, then its realm string, then each authenticated name serialized in order.
 * TicketSigner and TicketValidator both call GetToBeSigned, so signer and verifier derive the same
 * bytes from the same ticket.
 */
using Security.Interfaces;
using Security.Exceptions;
using Security.Serialization;
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Common;

namespace Security.Tickets
{
    public abstract class TicketOperation
    {
        protected byte[] GetToBeSigned(Interfaces.ITicket ticket)
        {
            if (ticket.Unique == null) 
                throw new ArgumentException("Error E2043-09: ticket is missing unique element.");

            if (ticket.Realm == null) 
                throw new ArgumentException("Error E2043-10: ticket is missing realm element.");

            MemoryStream os = new MemoryStream();
            TicketSerializer ser = new TicketSerializer();

            os.Write(ticket.Unique);
            os.WriteString(ticket.Realm);

            // The names are written in array order, so reordering them changes the signed bytes.
            foreach (var nm in ticket.AuthenticatedNames)
            {
                os.Write(ser.Serialize(nm));
            }

            return os.ToArray();
        }
    }
}
