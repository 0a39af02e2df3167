/*
 * Plain data holders for group membership certificates: the body, its assertions, and its
 * signatures with their validation results, plus status, quorum and signer reference records.
 * GroupCertificateSerializerBase fills and reads the certificate, assertion, signature and signer
 * types.
 */
using Common;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Serialization.BER;

namespace Security.P4536.Data
{
    public class GroupCertificateData
    {
        public string GroupURI;
        public List<GroupCertificateAssertion> Assertions;
        public List<GroupCertificateSignature> Signatures;
    }

    public class GroupCertificateAssertion
    {
        public string SubGroup;
        public string UserName;
        public string Role;
    }

    public class GroupCertificateSignature
    {
        public GroupSignerReference Signer;
        public string Algorithm;
        public byte[] VerifyData;

        /// <summary>
        /// Stays false when validation throws or the signer certificate is not found;
        /// ValidationError then holds the exception.
        /// </summary>
        public bool IsValid;                      // Set to true for valid signature.
        public Exception ValidationError;
        public bool WasValidationAttempted;
    }

    public class GroupCertificateStatus
    {
        public string UserName;
        public string[] Roles;
        public GroupCertificateData Data;
        public DateTime PublicationTime;
    }

    public class GroupQuorumData
    {
        public string GroupURI;
        public byte[] RefersToAnchorKey;
        public List<string> OwnerUserNames;
    }

    public class GroupSignerReference
    {
        /// <summary>
        /// On decode, KeyIdentifier is taken from the segment after the first slash of this name,
        /// unless a tagged key identifier is also present.
        /// </summary>
        public string UserName;        // <username>/<key-identifier>
        public string KeyIdentifier;
    }
}
