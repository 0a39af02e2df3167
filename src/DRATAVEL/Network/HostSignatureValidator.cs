/*
 * Checks the signature on an ATTACH request against the caller's ticket and the signer's stored
 * certificate. VerifyAttachmentSignature requires an authenticated user and confirms the caller
 * may act for the referenced signer. It then resolves an X.509 signer through the data-access
 * certificate lookup and verifies the signature over the anchor key and attach parameters.
 * Failures are not thrown to the caller but returned inside the SignatureStatus. Verbose traces
 * and the rejection warning follow one class trace flag.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Common;
using global::Security.Context;

namespace DRATAVEL.Network
{
    using Data;
    using Diagnostics;
    using Abstract;
    using DRATAVEL.Exceptions;

    using Security;
    using Converters;

    class HostSignatureValidator
    {
        protected bool ShowVerbose => ClassTrace.IsTraceEnabled(typeof(HostSignatureValidator));
        protected bool ShowSignature => ShowVerbose;
        protected bool ShowWarnings => ShowVerbose;

        public override string ToString() => this.GetType().Name;

        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
                Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }

        /// <summary>
        /// Throws AttachmentSignatureException with a generic message when none is given. Inside
        /// VerifyAttachmentSignature the exception is captured into the result.
        /// </summary>
        protected void Check(bool condition, string message = null)
        {
            if (!condition) throw new AttachmentSignatureException(message ?? $"E4509-23: CUBE signature validator check.");
        }

        /// <summary>
        /// A user signing as themself passes without a permission check. Anyone else needs
        /// AttachmentSigner permission for that signer reference from the repository dispatcher.
        /// </summary>
        protected void CheckSignerAccess(IFunctionCallContext fcc, IAuthorizationTicket ticket, SignerReference sigref)
        {
            if (ticket.UserName != sigref.UserName &&
                !fcc.DispatcherR.CheckAccess(ticket, PermissionLevel.AttachmentSigner, sigref))
                throw new AttachmentAccessException(
                    $"E4838-14: attachment signer access not permitted.");
        }

        /// <summary>
        /// Given an ATTACH attachment signature `asig`, performs a validation
        /// with respect to attach parameters `p`.
        /// </summary>
        /// <seealso cref="DRATAVEL.Security.AttachmentSignatureFormatter"/>
        /// <param name="fcc">Function call-context.</param>
        /// <param name="anchorkey">Anchor-key; e.g., the message-digest.</param>
        /// <param name="p">Attach parameters.</param>
        /// <param name="asig">Attachment signature.</param>
        /// <returns>Status bundle which includes hash-set messages and signature records.</returns>
        public SignatureStatus VerifyAttachmentSignature(
            IFunctionCallContext fcc, byte[] anchorkey, AttachParameters p, AttachmentSignature asig) {

            IAttachmentSigner signer;
            AttachmentToBeSigned tbs;
            IAuthorizationTicket ticket = fcc.Ticket;
            SignerReference sigref;

            SignatureStatus result = new SignatureStatus();

            // Steps run in order and the first failure stops the rest. For example, a ticket with
            // no user name fails before the signer reference is read, and Signer is set only once
            // a signer is resolved.
            try
            {
                Trace(ShowSignature, $"M4288-11: CUBE method ATTACH signature validation ...",
                    asig.ToDebugString(), ticket.ToDebugString());
                Check(ticket.UserName != null, $"E4288-12: authentication required.");
                sigref = asig.GetSignerReference();
                CheckSignerAccess(fcc, ticket, sigref);

                signer = LookupSigner(fcc, sigref);
                Check(signer != null, $"E4509-26: attachment signer not resolved.");
                result.Signer = sigref;

                tbs = new AttachmentToBeSigned(anchorkey, p);
                result.IsValid = new AttachmentSignatureFormatter(signer)
                    .VerifySignature(tbs, asig);
            }
            catch (Exception e) { result.Error = e; }
            finally {
                // After this block, Error is null only when verification ran and returned true. A
                // thrown failure may be logged as a warning, while a false verification gets a
                // CubeSignatureException with no log entry.
                if (result.Error != null) {
                    if (ShowWarnings) Log.Create(LogSeverity.warning)
                        .WithHeader($"W4510-09: CUBE attachment signature was NOT accepted: {result.Error.Message}")
                        .WithExceptionData(result.Error)
                        .Submit();
                }
                else if (!result.IsValid) {
                    result.Error
                        = new CubeSignatureException(
                            $"E4509-32: CUBE attachment signature validation failed.", null);
                }
            }

            return result;
        }

        public IAttachmentSigner LookupSigner(IFunctionCallContext fcc, SignerReference sigref)
        {
            IAttachmentSigner result = null;

            Trace(ShowVerbose, $"R4288-14: CUBE host certificate lookup {sigref.UserName} ...", sigref.ToDebugString());

            // Candidates are tried in lookup order. Non-X.509 entries and certificates that fail
            // to load are skipped, and the first one that loads is used.
            foreach (var cref in fcc.DA.CertificateLookup(sigref))
            {
                if (cref.CertificateType == "X.509" && TryLoadX509Signer(cref.Encoded, out result))
                    break;
            }

            // When no certificate is usable this throws, so the method never returns null.
            if (result == null)
                throw new ApplicationException($"E4288-15: signer certificate not found.");

            return result;
        }

        /// <summary>
        /// Load failures are logged and reported as false, which lets LookupSigner move on to the
        /// next candidate.
        /// </summary>
        bool TryLoadX509Signer(byte[] encoded, out IAttachmentSigner result)
        {
            try
            {
                var certificate = new X509Certificate2(encoded);
                result = new X509AttachmentSigner(certificate);
                return true;
            }
            catch (Exception e)
            {
                Log.CreateWarning().WithHeader($"W4288-17: CUBE certificate loading error [{e.GetType().Name}]:", e).Submit();
                result = null;
                return false;
            }
        }
    }
}
