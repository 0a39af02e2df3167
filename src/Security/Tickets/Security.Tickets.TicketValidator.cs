/*
 * Verifies every signature on a ticket against the same to-be-signed bytes that TicketSigner uses.
 * Signer principals come from two callbacks set by the caller. Load turns each embedded
 * certificate into a principal up front, and Resolve looks up any signer key ID those certificates
 * do not cover; resolved principals are added to the same lookup. Validation throws on a ticket
 * without signatures, on any failed signature, or when a needed callback is not set.
 */
using Common;
using Security.Interfaces;
using Security.Interfaces.Principals;
using Security.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Security.Tickets
{
    public class TicketValidator : TicketOperation
    {
        readonly IServiceProvider _sp;

        public Func<string, byte[], ISecurityPrincipal> Load
        {
            get;
            set;
        }

        public Func<string, ISecurityPrincipal> Resolve
        {
            get;
            set;
        }

        public TicketValidator(IServiceProvider sp)
        {
            _sp = sp;
        }

        public void Validate(Interfaces.ITicket ticket)
        {
            Dictionary<string, ISecurityPrincipal> lookup;
            var signatures = ticket.Signatures;

            if (signatures == null || !signatures.Any())
                throw new SecurityValidationException("Error E2043-04: ticket does not contain any signatures.");
            
            // Every certificate is loaded by ToDictionary and keyed by its KeyID; two certificates
            // with the same key ID make ToDictionary throw.
            if (ticket.Certificates != null)
            {
                var certs = ticket.Certificates.Select(c => LoadCertificate(c));
                
                lookup = certs.ToDictionary(e => e.KeyID);
            }
            else
            {
                lookup = new Dictionary<string, ISecurityPrincipal>();
            }

            byte[] tbs = GetToBeSigned(ticket);

            // Select is lazy and Any stops at the first false, so signatures after the first
            // failing one are neither resolved nor checked.
            if (signatures.Select(s => ValidateSignature(tbs, lookup, s)).Any(e => !e))
                throw new SecurityValidationException("Error E2043-05: ticket signature validation.");
        }

        private bool ValidateSignature(byte[] m, Dictionary<string, ISecurityPrincipal> lookup, TicketSignature s)
        {
            ISecurityPrincipal signer;

            // For example, a signature whose signer matches no certificate triggers one Resolve
            // call, and a second signature with the same key ID then finds that principal in the
            // lookup.
            if (!lookup.TryGetValue(s.Signer, out signer))
            {
                signer = ResolvePrincipalByKeyID(s.Signer);
                lookup.Add(s.Signer, signer);
            }

            signer.GetService(out IPrincipalSigner principalsigner);

            return principalsigner.VerifyDSASignature(m, s.VerifyData);
        }

        private ISecurityPrincipal LoadCertificate(TicketCertificate c)
        {
            // Checked per certificate, so a ticket without certificates never needs Load.
            if (Load == null)
                throw new NotSupportedException("Error E2043-06: callback property [Load] is not set.");

            return Load(c.ContentType, c.Content);
        }
        
        private ISecurityPrincipal ResolvePrincipalByKeyID(string signer)
        {
            if (Resolve == null)
                throw new NotSupportedException("Error E2043-07: callback property [Resolve] is not set.");

            return Resolve(signer);
        }
    }
}
