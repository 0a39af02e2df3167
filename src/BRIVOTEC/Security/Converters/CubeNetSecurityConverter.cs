/*
 * Converts between X.509 certificates, RSA public key parameters and BER byte arrays, working on
 * trees built and parsed by BERNode. GetSubjectPublicKeyInfo and GetKeyIdentifier both pick child
 * 6 of the certificate's first element, which is the subject public key info position in a
 * TBSCertificate that carries an explicit version field. EncodeRSAParametersPublicKey writes that
 * same outer layout from RSA parameters. DecodeRSAParametersPublicKey reads only a bare
 * modulus/exponent sequence.
 */
using Serialization.BER;
using Common;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace BRIVOTEC.Security.Converters
{
    public static class CubeNetSecurityConverter
    {
        /// <summary>
        /// rsaEncryption algorithm identifier, written as space-separated arcs; it is placed in the
        /// algorithm sequence of every encoded key.
        /// </summary>
        public static readonly ObjectIdentifier id_RSA = ObjectIdentifier.Parse("1 2 840 113549 1 1 1");

        public static byte[] GetSubjectPublicKeyInfo(X509Certificate2 certificate)
        {
            return BERNode.Parse(certificate.GetRawCertData()).Nodes[0].Nodes[6].GetOuterBytes();
        }

        public static byte[] EncodeRSAParametersPublicKey(RSAParameters argument)
        {
            // Inner RSA public key sequence: modulus first, exponent second, both as unsigned
            // integers.
            var publibkey = BERNode.CreateSequence(
                BERNode.CreateUnsignedInteger(argument.Modulus),
                BERNode.CreateUnsignedInteger(argument.Exponent));

            var secondnode = BERNode.CreateSequence(
                BERNode.CreateObjectIdentifier(id_RSA),
                new BERNode(UniversalTags.NULL));

            var thirdnode = BERNode.CreateBitString(publibkey.GetOuterBytes());

            // Result is SEQUENCE { SEQUENCE { OID, NULL }, BIT STRING { modulus/exponent sequence
            // } }.
            return BERNode.CreateSequence(secondnode, thirdnode).GetOuterBytes();
        }

        public static RSAParameters DecodeRSAParametersPublicKey(byte[] argument)
        {
            // Input must be a sequence whose first two children are modulus and exponent; other
            // RSAParameters fields stay null.
            var result = default(RSAParameters);
            var publikey = BERNode.Parse(argument);
            result.Modulus = publikey.Nodes[0].GetUnsignedInteger();
            result.Exponent = publikey.Nodes[1].GetUnsignedInteger();
            return result;
        }

        public static AsymmetricAlgorithm GetPrivateKey(X509Certificate2 cert)
        {
            cert = cert ?? throw new ArgumentNullException(nameof(cert));
            if (!cert.HasPrivateKey) throw new ApplicationException("E5121-12: private key unavailable.");
            // RSA is tried before DSA; a certificate whose key is neither reaches the
            // NotSupportedException.
            return cert.GetRSAPrivateKey() as AsymmetricAlgorithm
                   ?? cert.GetDSAPrivateKey()
                   ?? throw new NotSupportedException("E5121-08: algorithm " + cert.GetKeyAlgorithm() + " was not supported.");
        }

        public static byte[] GetKeyIdentifier(X509Certificate2 cert)
        {
            var pki = BERNode.Parse(cert.RawData).Nodes[0].Nodes[6];
            var keybin = pki.GetOuterBytes();
            // Identifier is ToSHA1 over the full outer encoding of the key info, tag and length
            // included.
            return keybin.ToSHA1();
        }
    }
}
