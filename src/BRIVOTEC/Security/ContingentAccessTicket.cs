/*
 * Holds an access ticket's fields and signatures, and checks or adds signatures over a
 * to-be-signed encoding of the ticket that AccessTicketSerializer builds from its fields. The
 * outcome of a check is cached in IsValid and WasValidated; adding a signature clears both so that
 * the next ValidateSignatures call checks again.
 */
using BRIVOTEC.Security.Data;
using Common;
using Serialization.BER;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace BRIVOTEC.Security
{
    internal class ContingentAccessTicket : IContingentAccessTicket
    {
        public X509Certificate2 ClientCertificate { get; internal set; }

        public string ContingentName { get; internal set; }

        public DateTime CreatedTime { get; internal set; }
        
        public string[] GroupNames { get; internal set; }

        public QuotaAssertion Quota { get; internal set; }

        public Exception Error { get; private set; }

        public int ID { get; internal set; }

        public CubeNetPublicKeyInfo UserKey { get; internal set; }

        public string UserName
        {
            get { return _username; }
            internal set { _username = value; }
        }
        private string _username;

        public AccessTicketSignature[] Signatures { get; internal set; }

        public byte[] TicketKey { get; internal set; }

        public bool IsValid { get; private set; }

        public bool WasValidated { get; private set; }

        public ContingentAccessTicket()
        { }

        public override string ToString()
        { return "CT(" + ID + "," + UserName + ")"; }

        private byte[] GetToBeSigned()
        { return new BERNodeCollection(AccessTicketSerializer.GetTicketTbs(this)).GetOuterBytes(); }

        /// <summary>
        /// certlookup is passed to the serializer, which uses it to find each signer's certificate
        /// by a string key.
        /// </summary>
        public bool ValidateSignatures(Func<string,X509Certificate2> certlookup)
        {
            // The check is skipped only when an earlier call both ran and succeeded; a ticket
            // already found invalid is checked again on every call.
            if (!WasValidated || !IsValid)
            {
                var nodes = AccessTicketSerializer.GetTicketTbs(this);
                var exceptions = new List<Exception>();
                // An empty signature array is an error by itself; otherwise every signature is
                // checked, and each failure or thrown exception is collected instead of stopping
                // at the first.
                if (!Signatures.Any())
                    exceptions.Add(new Exceptions.AccessTicketException(
                        "E4761-12: CUBE access-ticket signature missing.", null));
                else foreach (AccessTicketSignature signature in Signatures)
                    {
                        try
                        {
                            if (!AccessTicketSerializer.ValidateSignature(nodes, signature, certlookup))
                                exceptions.Add(new Exceptions.AccessTicketException(
                                    "E4761-15: CUBE access-ticket signature invalid.", null));
                        }
                        catch (Exception e)
                        { exceptions.Add(e); }
                    }
                // Any failure leaves IsValid false and stores the pruned aggregate in Error, so
                // one bad signature among good ones makes the whole ticket invalid.
                if (exceptions.Any())
                    Error = new AggregateException(exceptions).PruneToSignificant();
                else IsValid = true;
                WasValidated = true;
            }
            return IsValid;
        }

        public void AddSignature(X509Certificate2 signer)
        {
            var sig = AccessTicketSerializer.SignTicket(AccessTicketSerializer.GetTicketTbs(this), signer, DateTime.UtcNow);
            // The new signature is appended in a fresh array, keeping the earlier ones; the flags
            // are reset because the cached result no longer covers every signature.
            Signatures = Signatures.Concat(new[] { sig }).ToArray();
            WasValidated = false;
            IsValid = false;
        }
    }

}
