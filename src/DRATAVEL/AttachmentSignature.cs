using Common;
using System;

namespace DRATAVEL
{
    namespace Data
    {
        /// <summary>
        /// Signature of an attachment, using the various message digest methods on a set of data. E.g., hash the
        /// type, visibility, owner, and creation time, and add the attchment digest to create a model entity digest.
        /// </summary>
        public class AttachmentSignature
        {
            public SignatureMethod Method; // indicates the signature method

            /*
             * Identifies the certificate digest
             */
            public string KeyIdentifier;
            public string UserName; // the user (or device) asserting the signature...

            /*
             * The signature time is recorded at the time the signature is generated -- it does not
             * correspond to the arrival/upload time
             */
            public DateTime SignatureTime;

            /*
             * Retained data or signature of the verification digest of the attachment. Because in this case
             * we have to compute a message digest, but still retain the auxilliary data required to verify
             * the signature, a digest is the result of two computations:
             * 1. the auxiliary data is hashed to produce a auxiliary data digest, which is signed and which
             *    represents the attachment creation event by a signing entity
             * 2. the same auxiliary data is combined with the attachment content hash to produce a model entity
             *    digest. Signature verification consists of combining the fields and digests into a verification
             *    digest, hashing that, calculating the auxiliary data digest, and then comparing those two digests
             *    with the result of decrypting the signature blob.
             */
            public byte[] VerifyData;
        }
    }
}
