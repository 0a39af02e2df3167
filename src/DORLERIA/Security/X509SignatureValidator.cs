/*
 * Checks whether a certificate's signature was made with an issuer's public key. The signature OID
 * picks the hash. The certificate's DER is then split into the signed tbsCertificate and the
 * signature bit string. These are verified with the issuer's RSA key using PKCS#1 v1.5 padding, or
 * else with its ECDSA key. A rejection is logged as a warning.
 */
using Common;
using Serialization.BER;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DORLERIA.Security
{
    internal static class X509SignatureValidator
    {
        /// <summary>
        /// A log entry is built only when condition holds; otherwise the null-conditional skips
        /// Submit.
        /// </summary>
        private static void Trace(bool condition, LogSeverity severity, string message, params object[] data) =>
                    ( condition ? Log.Create(severity)
                                    .WithHeader("[{0,-30}] {1}", nameof(X509SignatureValidator), message)
                                    .WithData(data)
                              : null)?.Submit();

        /// <summary>
        /// Check the signature of the given certificate against the public key of the given issuer.
        /// </summary>
        public static bool CheckSignature(X509Certificate2 cert, X509Certificate2 issuer)
        {
            _ = cert.RawData;

            var algo = cert.SignatureAlgorithm.Value;

            bool result;
            HashAlgorithmName hashalgo;

            // Each RSA and ECDSA OID pair shares one hash; any other OID throws
            // NotSupportedException instead of returning false.
            switch (algo)
            {
            case "1.2.840.113549.1.1.5":    // sha1RSA
            case "1.2.840.10045.4.1":       // sha1ECDSA
                hashalgo = HashAlgorithmName.SHA1;
                break;
            
            case "1.2.840.113549.1.1.11":   // sha256RSA
            case "1.2.840.10045.4.3.2":     // sha256ECDSA
                hashalgo = HashAlgorithmName.SHA256;
                break;
            
            case "1.2.840.113549.1.1.12":   // sha384RSA
            case "1.2.840.10045.4.3.3":     // sha384ECDSA
                hashalgo = HashAlgorithmName.SHA384;
                break;

            case "1.2.840.113549.1.1.13":   // sha512RSA
            case "1.2.840.10045.4.3.4":     // sha512ECDSA
                hashalgo = HashAlgorithmName.SHA512;
                break;

            default:
                throw new NotSupportedException("E5002-15: signature algorithm " + cert.SignatureAlgorithm + " was not supported.");
            }
            // Certificate is SEQUENCE { tbsCertificate, signatureAlgorithm, signatureValue }, so
            // node 0 is the signed data and node 2 the signature; GetOuterBytes keeps the tag and
            // length, which the signature covers.
            var nodes = BERNode.Parse(cert.RawData);        // analyze bytes
            byte[] signature = nodes.Nodes[2].GetBitString();   // signature value is a bitstring
            byte[] data = nodes.Nodes[0].GetOuterBytes();       // signed data is tbsCertificate element

            using (RSA rsa = issuer.GetRSAPublicKey())
            using (ECDsa ecdsa = rsa == null ? issuer.GetECDsaPublicKey() : null)
            {
                // X.509 ECDSA signatures are DER-encoded SEQUENCE { r, s }, hence
                // Rfc3279DerSequence; an issuer with neither an RSA nor an ECDSA key yields false.
                result = rsa != null ?
                            rsa.VerifyData(data, signature, hashalgo, RSASignaturePadding.Pkcs1) :
                            ecdsa?.VerifyData(data, signature, hashalgo, DSASignatureFormat.Rfc3279DerSequence) ?? false;
            }
            if (!result)
            {
                Trace(true, LogSeverity.warning, $"W4812-04: signature {cert.Subject} <- {issuer.Subject} was not accepted ({issuer.GetCertHashString()}).", new object[] { "SubjectCert: " + cert?.ToString(), "IssuerCert: " + issuer?.ToString(), "HashAlgorithm: " + hashalgo.ToString() });
            }
            return result;
        }
    }
}
