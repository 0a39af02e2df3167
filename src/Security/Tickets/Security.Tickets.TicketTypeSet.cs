/*
 * Lists the ticket types as a type set: the authenticated names, group membership, signature,
 * certificate and service ticket. The sequence is produced anew on each enumeration.
 */
using Common;
using System;
using System.Collections.Generic;
using Security.Serialization;
using Serialization.BER;

namespace Security.Tickets
{
    public class TicketTypeSet : ITypeSet
    {
        public IEnumerable<Type> GetTypes()
        {
            yield return typeof(AuthenticatedName);
            yield return typeof(AuthenticatedAnonymousName);
            yield return typeof(AuthenticatedTrustedName);
            yield return typeof(GroupMembership);
            yield return typeof(TicketSignature);
            yield return typeof(TicketCertificate);
            yield return typeof(ServiceTicket);
        }
    }
}
