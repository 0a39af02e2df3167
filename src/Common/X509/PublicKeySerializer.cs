/*
 * Converts public keys between RSA or ECDsa objects and a BER structure made of an algorithm
 * sequence followed by a bit string holding the key. Decoding reads the key-type identifier from
 * the first node of that sequence and dispatches to the RSA or EC decoder. Encoding dispatches on
 * the runtime type of the key. RSA keys put a NULL after the identifier and a nested
 * modulus/exponent sequence in the bit string. EC keys put the curve identifier there and the
 * point as 0x04, X, Y. Any other algorithm throws NotSupportedException.
 */
using System;
using System.Security.Cryptography;

using Serialization.BER;
using System.Linq;

namespace Common.X509
{
    public static class PublicKeySerializer
    {
        private static readonly ObjectIdentifier idRSA = ObjectIdentifier.Parse("1.2.840.113549.1.1.1");
        private static readonly ObjectIdentifier idEC = ObjectIdentifier.Parse("1.2.840.10045.2.1");
        public static readonly ObjectIdentifier prime256v1 = ObjectIdentifier.Parse("1.2.840.10045.3.1.7");

        #region Decode

        public static AsymmetricAlgorithm DecodePublicKey(byte[] pkcs1)
        {
            BERNode n = BERNode.Parse(pkcs1);
            BERNode sequence = n.Nodes[0];
            ObjectIdentifier keyType = sequence.Nodes[0].GetObjectIdentifier();
            // The key bits are the second child of the outer node, next to the algorithm sequence,
            // not inside it.
            byte[] bitstring = n.Nodes[1].GetBitString();

            if (keyType == idRSA)
                return DecodeRSAPublicKey(bitstring);

            else if (keyType == idEC)
            {
                // For EC the algorithm sequence carries a second identifier naming the curve,
                // which the point decoder needs to build the curve.
                ObjectIdentifier curveid = sequence.Nodes[1].GetObjectIdentifier();

                return DecodeECPublicKey(curveid, bitstring);
            }
            else
                throw new NotSupportedException("E5198-21: public-key algorithm " + keyType + " was not supported.");
        }

        public static byte[] EncodePublicKey(AsymmetricAlgorithm argument)
        {
            if (argument is RSA rsa)
            {
                return EncodeRsaPublicKey(rsa);
            }
            else if (argument is ECDsa ecd)
            {
                return EncodeECPublicKey(ecd);
            }
            else
            {
                throw new NotSupportedException("E5198-21: public-key [" + argument + "] was not supported.");
            }
        }

        public static byte[] EncodeECPublicKey(ECDsa ec)
        {
            return EncodeECPublicKeyParameters(ec.ExportParameters(false));
        }

        //same as https://docs.microsoft.com/en-us/dotnet/api/system.security.cryptography.ecparameters?view=netframework-4.7.2
        public static byte[] EncodeECPublicKeyParameters(ECParameters argument)
        {
            // The curve identifier is taken from the parameters; prime256v1 is used when they carry none.
            Oid curveOid = argument.Curve.Oid;
            // When the Oid has no dotted value but has a friendly name, building an Oid from that
            // name resolves the dotted value.
            string curveValue = curveOid?.Value ?? (curveOid?.FriendlyName != null ? new Oid(curveOid.FriendlyName).Value : null);
            ObjectIdentifier curveid = curveValue != null ? ObjectIdentifier.Parse(curveValue) : prime256v1;
            BERNode sequence = BERNode.CreateSequence(
                BERNode.CreateObjectIdentifier(idEC), //key type
                BERNode.CreateObjectIdentifier(curveid) //ASN1 curve ID
                );

            // X and Y come from the same export and so have equal length; for a 32-byte coordinate
            // this gives 65 bytes.
            BERNode bitstring = BERNode.CreateBitString(new byte[] { 0x04 }.Concat(argument.Q.X).Concat(argument.Q.Y));

            return BERNode.CreateSequence(sequence, bitstring).GetOuterBytes();
        }

        public static ECParameters DecodeECPublicKeyParameters(ObjectIdentifier curveid, byte[] encodedkey)
        {
            int length = encodedkey.Length;
            // Accepts only an odd length starting with 0x04: one prefix byte plus two equal
            // halves. For 65 bytes, length becomes (65-1)/2 = 32, so X is read from offset 1 and Y
            // from offset 33.
            if (length < 1 || (length & 0x1) == 0 || 0x04 != encodedkey[0])
                throw new ArgumentException("E5198-18: invalid EC public key.");

            length = (length - 1) / 2;

            ECParameters ecParams = new ECParameters();

            string cname = curveid.ToString();
            ecParams.Curve = ECCurve.CreateFromOid(new Oid(cname));
            ecParams.Q = new ECPoint();
            ecParams.Q.X = encodedkey.Extract(1, length);
            ecParams.Q.Y = encodedkey.Extract(1 + length, length);

            return ecParams;
        }

        public static AsymmetricAlgorithm DecodeECPublicKey(ObjectIdentifier curveid, byte[] encodedkey)
        {
            return ECDsa.Create(DecodeECPublicKeyParameters(curveid, encodedkey)) ;
        }

        public static byte[] EncodeRsaPublicKey(RSA rsa)
        {
            return EncodeRSAPublicKeyParameters(rsa.ExportParameters(false));
        }

        public static byte[] EncodeRSAPublicKeyParameters(RSAParameters argument)
        {
            BERNode sequence = BERNode.CreateSequence(BERNode.CreateUnsignedInteger(argument.Modulus),
                                                        BERNode.CreateUnsignedInteger(argument.Exponent));

            BERNode algo = BERNode.CreateSequence(
            BERNode.CreateObjectIdentifier(idRSA),
            new BERNode(UniversalTags.NULL));

            // The modulus/exponent sequence is serialized and wrapped as bit-string content, so
            // DecodeRSAPublicKey must parse those bytes again as their own structure.
            BERNode node = BERNode.CreateBitString(sequence.GetOuterBytes());

            return BERNode.CreateSequence(algo, node).GetOuterBytes();
        }

        /// <summary>
        /// Expects the bit-string content written by EncodeRSAPublicKeyParameters: a sequence whose
        /// first node is the modulus and second the exponent.
        /// </summary>
        public static RSA DecodeRSAPublicKey(byte[] argument)
        {
            RSAParameters arg = new RSAParameters();
            BERNode sequence = BERNode.Parse(argument);

            arg.Modulus = sequence.Nodes[0].GetUnsignedInteger();
            arg.Exponent = sequence.Nodes[1].GetUnsignedInteger();

            // Only the modulus and exponent are imported, so the returned RSA object holds a
            // public key with no private part.
            RSA rsa = RSA.Create();
            rsa.ImportParameters(arg);

            return rsa;
        }


        #endregion Decode

    }
}
