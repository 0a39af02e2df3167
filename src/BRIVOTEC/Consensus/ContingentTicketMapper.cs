/*
 * Turns a contingent access ticket into data-access calls. A ticket with a quota yields a
 * write-privilege record and a quota assignment request, while one without yields a read-privilege
 * record. The access record is then submitted through Manifest, and finally the client certificate
 * is authenticated with the ticket key encoded in Base32.
 */
using System.Collections.Generic;

using Common;

using DRATAVEL.Data;
using static DRATAVEL.Converters.CertificateConverter;

using BRIVOTEC.Consensus.Database.Abstract;
using BRIVOTEC.Security;

namespace BRIVOTEC.Consensus
{
    class ContingentTicketMapper
    {
        public static void ApplyContingentAccessTicket(IBRIVOTECDA da, IContingentAccessTicket ticket)
        {
            // Issue deferred key exchange, access control composition.

            var compose = new List<AccessControlRecord>();
            var response = new List<object>();

            // Setup authorization quota, override for Write access.

            var userName = ticket.UserName;
            var quota = ticket.Quota;
            // Only the presence of a quota decides between write and read access; its Quota value
            // serves both as the record's initial quota and as the quota requested.
            if (quota != null)
            {
                var initialQuota = quota.Quota;

                // Issue write access privilege.

                var record = new AccessControlRecord();
                record.UserName = ticket.UserName;
                record.InitialQuota = initialQuota;
                record.Privilege = AccessPrivilege.Write;

                compose.Add(record);

                // Assign specified quota to the specified account.

                var request = new QuotaRequest();
                request.Action = QuotaAction.Assign;
                request.AffectedUserName = ticket.UserName;
                request.CapacityRequested = quota.Capacity;
                request.QuotaRequested = quota.Quota;

                // The quota assignment is issued before the access-control manifest is written.
                var quotaResponse = da.Quota(request);

                response.Add(quotaResponse);
            }
            else
            {
                // Issue read access privilege.

                var record = new AccessControlRecord();
                record.UserName = ticket.UserName;
                record.Privilege = AccessPrivilege.Read;

                compose.Add(record);
            }

            // Flush contingent access-control table.

            var manifest = da.Manifest(compose.ToArray());

            response.AddRange(manifest);

            var parameters = new AuthRequestParameters();

            // Initialize PPC parameters with certificate.

            var certificate = ticket.ClientCertificate;
            // The parameters are filled from the client certificate before they are passed to
            // AuthClientCertificate.
            PopulateCertificateParameters(certificate, parameters);

            // Exchange certificates for symmetric key.

            da.AuthClientCertificate(ticket.TicketKey.ToBase32(), parameters);
        }
    }
}
