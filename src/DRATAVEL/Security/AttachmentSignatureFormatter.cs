using System;
using Common;
using DRATAVEL.Serialization;
using DRATAVEL.Data;

using global::Security.Context;


namespace DRATAVEL.Security
{
    /// <summary>
    /// <see cref="AttachmentSignature"/> wrapper class encapsulating an <see cref="IAttachmentSigner"/>
    /// instance to produce signature verify data for an <see cref="AttachmentToBeSigned"/> value.
    /// </summary>
    public class AttachmentSignatureFormatter
    {
        /// <summary>
        /// <see cref="IAttachmentSigner"/> service implementaion reference.
        /// </summary>
        public IAttachmentSigner Signer { get; }

        /// <summary>
        /// Method set in <see cref="AttachmentSignature"/> to be computed.
        /// </summary>
        public SignatureMethod Method { get; set; }

        /// <summary>
        /// Signature time to be applied in a computed <see cref="AttachmentSignature"/>.
        /// </summary>
        public System.DateTime SignatureTime { get; set; }

        /// <summary>
        /// Creates <see cref="AttachmentSignatureFormatter"/> for a specified <see cref="IAttachmentSigner"/> service.
        /// </summary>
        /// <param name="signer">Supported signer service reference.</param>
        public AttachmentSignatureFormatter(IAttachmentSigner signer)
        {
            Signer = signer ?? throw new ArgumentNullException(nameof(signer));
        }

        /// <summary>
        /// Calls to this method, and their arguments, are removed unless VERBOSE is defined when
        /// compiling.
        /// </summary>
        [System.Diagnostics.Conditional("VERBOSE")]
        private void Trace(bool condition, Common.LogSeverity severity, string message, params object[] data)
        {
            if (condition) Common.Log.Create(severity).
                WithHeader(message).
                WithData(data).
                Submit();
        }
    
        /// <summary>
        /// Create <see cref="AttachmentSignature"/> for a specified <see cref="SignerReference"/>
        /// <paramref name="sr"/> argument and the <see cref="AttachmentToBeSigned"/> parameter value.
        /// </summary>
        /// <param name="sr">Signer reference.</param>
        /// <param name="p">Data to be signed.</param>
        /// <param name="signaturetime">Optional explicit signature time.</param>
        /// <returns>Computed signtaure attachment.</returns>
        public AttachmentSignature ComputeSignature(SignerReference sr, AttachmentToBeSigned p, DateTime signaturetime = default)
        {
            // Only the user name is required here; a null key identifier still passes through to
            // encoding and to the signer.
            if(sr.UserName == null) throw new ArgumentNullException(nameof(sr.UserName));

            // A default signature time selects SignatureMethod.Default, and any other time selects
            // P4689, so the method stored below always matches the bytes that were
            // signed.
            var x = this.EncodeTBS(p, signaturetime, sr.KeyIdentifier);
            var tobesigned = x.tbsdata;
            var method = x.method;

            var sig = new AttachmentSignature
            {
                Method = method,
                UserName = sr.UserName,
                KeyIdentifier = sr.KeyIdentifier,
            
                SignatureTime = signaturetime,
            
                VerifyData = Signer.Sign(sr.KeyIdentifier, tobesigned),
            };

            return sig;
        }

        /// <summary>
        /// Verify <see cref="AttachmentSignature"/> value for a specified <see cref="AttachmentToBeSigned"/> <paramref name="p"/>
        /// value(-reference), returning true or false depending on the success status of the verification function.
        /// </summary>
        /// <param name="p">Data to be signed.</param>
        /// <param name="sig"><see cref="AttachmentSignature"/> to be verified.</param>
        /// <returns>True is verification is successful, false otherwise.</returns>
        public bool VerifySignature(AttachmentToBeSigned p, AttachmentSignature sig)
        {
            // The method is derived again from sig.SignatureTime, not read from sig.Method, so a
            // changed time or method field makes the encoded bytes differ and verification fail.
            var x = this.EncodeTBS(p,
                sig.SignatureTime, 
                sig.KeyIdentifier);

            var tobesigned = x.tbsdata;
            return Signer.Verify(sig.KeyIdentifier,
                tobesigned, sig.VerifyData);
        }

        /// <summary>
        /// A given mexpected overrides the time-based choice; otherwise a default tsig yields
        /// SignatureMethod.Default and any other value yields P4689.
        /// </summary>
        private (byte[] tbsdata, SignatureMethod method) EncodeTBS(AttachmentToBeSigned p,
            System.DateTime tsig, string keyid = null, SignatureMethod? mexpected = null)
        {
            var se = new AttachmentSerializer();
            var m = mexpected ?? (tsig == default ? SignatureMethod.Default : SignatureMethod.P4689);

            var tbsdata = se.SerializeAttachmentToBeSigned(p, m, tsig, keyid);
            return (tbsdata, m);
        }

        /// <summary>
        /// Serialize <see cref="AttachmentToBeSigned"/> value <paramref name="p"/> into byte-sequence using
        /// the default signature method and no signature time.
        /// </summary>
        /// <param name="p">Data to be serialized.</param>
        /// <returns>Serialized data.</returns>
        private byte[] EncodeTBS(AttachmentToBeSigned p)
        {
            var se = new AttachmentSerializer();
            return se.SerializeAttachmentToBeSigned(p, 
                SignatureMethod.Default, default, null);
        }
    }
}
