/*
 * Tells a single encoded X.509 certificate from a PKCS#7 SignedData blob by the first element
 * inside the outer SEQUENCE, then builds a certificate collection the matching way. GetCollection
 * relies on GetFormat, and any other content throws.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Common;

using Serialization.BER;

using DORLERIA.Security.Data;

namespace DORLERIA.Security
{
    /// <summary>
    /// Certificate loader for PFX instances.
    /// </summary>
    public static class PfxCertificateLoader
    {
        private static void Check(bool condition, string message = null)
        {
            if (!condition) throw new ApplicationException(message ?? "E5014-03: certificate loader check.");
        }

        /// <summary>
        /// A certificate is SEQUENCE { SEQUENCE tbsCertificate, ... }, so its first child is a
        /// SEQUENCE; a PKCS#7 ContentInfo is SEQUENCE { OBJECT IDENTIFIER contentType, [0] content
        /// }, so its first child is an OID.
        /// </summary>
        public static CertificateContentFormat GetFormat(byte[] content)
        {
            CertificateContentFormat format;

            // Both files can be loaded with X500Certificate2.Import method, which will figure out the format.
            // The first comes in as a raw BER node sequence, the second is an encoded PKCS#7 blob starting with
            // the signed data content type.
            //
            BERNode root = BERNode.Parse(content);
            // Content that is not a SEQUENCE, or an empty one, fails with the default check
            // message.
            Check(root.Tag == UniversalTags.SEQUENCE);
            Check(0 < root.Nodes.Count);

            var node = root.Nodes[0];

            if (node.Tag == UniversalTags.SEQUENCE)
            {
                format = CertificateContentFormat.X509;
            }
            else if (node.Tag == UniversalTags.OBJECT_IDENTIFIER)
            {
                var oid = node.GetObjectIdentifier();
                // Any other ContentInfo type is rejected, even though it parses as a valid OID.
                if (oid == ObjectIdentifier.Parse("1.2.840.113549.1.7.2")) // PKCS#7 SignedData OID
                {
                    format = CertificateContentFormat.PKCS7;
                }
                else
                {
                    throw new NotSupportedException("E5013-23: certificate content type " + oid + " was not suported.");
                }
            }
            else
            {
                throw new NotSupportedException("E5013-24: certificate expected encoded X.509 or PKCS#7 content.");
            }
            return format;
        }

        public static X509Certificate2Collection GetCollection(byte[] content) 
        {
            X509Certificate2Collection certificates;

            var format = GetFormat(content);

            switch (format)
            {
                case CertificateContentFormat.X509:
                    // The single certificate is wrapped so both formats return the same collection
                    // type.
                    certificates = new X509Certificate2Collection(new X509Certificate2(content));
                    break;
                case CertificateContentFormat.PKCS7:
                    certificates = new X509Certificate2Collection();
                    // Import adds every certificate carried in the SignedData.
                    certificates.Import(content);
                    break;
                default:
                    throw new NotSupportedException("E5014-04: certificate format " + format + " was not supported.");
            }
            return certificates;
        }

    }
}
