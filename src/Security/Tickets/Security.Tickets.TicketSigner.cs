/*
 * Signs tickets with a principal's signer service. Sign computes a DSA signature over the bytes
 * from GetToBeSigned and records the signer's key ID so that validators can look up the principal.
 */
using Common;
using Security.Interfaces;
using Security.Interfaces.Principals;
using Security.Exceptions;

namespace Security.Tickets
{
    public class TicketSigner : TicketOperation
    {
        protected IPrincipalSigner Signer
        {
            get;
        }

        public TicketSigner(ISecurityPrincipal signer)
        {
            // Resolved once here and reused for every Sign call.
            Signer = signer.GetService<IPrincipalSigner>();
        }

        public TicketSignature Sign(Interfaces.ITicket ticket)
        {
            return new TicketSignature()
            {
                Signer = Signer.KeyID,
                VerifyData = Signer.CalculateDSASignature(GetToBeSigned(ticket))
            };
        }
    }
}
