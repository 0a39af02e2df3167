/*
 * Extension methods on X509Certificate2 that read key and name data from the DER encoding, sign
 * and verify with the certificate's RSA key, and format certificates for logs. Name lookups
 * translate a short attribute tag to its OID, parse the raw encoded name with BERNode, and return
 * the first attribute value whose OID matches.
 */
using Common;
using Serialization.BER;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Common.X509
{
    public static class CommonX509Methods
    {

        /// <summary>
        /// Walks certificate, then tbsCertificate (node 0), then field 6, which is
        /// subjectPublicKeyInfo when the explicit version field is present. It returns the SHA-1 of
        /// that field's full encoding, tag and length included.
        /// </summary>
        public static byte[] GetOuterKeyIdentifier(this X509Certificate2 cert)
        {
            // x509v3 outer sha1 key identifier works like this /0/tbs/6/outer
            // to obtain the value we must sha1 it.
            return BERNode.Parse(cert.RawData).Nodes[0].Nodes[ 6 ].GetOuterBytes().ToSHA1();
        }

        /// <summary>
        /// Same path as GetOuterKeyIdentifier, but returns the encoded subjectPublicKeyInfo itself,
        /// unhashed.
        /// </summary>
        public static byte[] GetSubjectPublicKeyInfo(this X509Certificate2 certificate)
        {
            return BERNode.Parse(certificate.GetRawCertData()).Nodes[0].Nodes[6].GetOuterBytes();
        }

        public static String GetRelativeDistinguishedName(this X509Certificate2 cert, string attrtagoroid, Boolean issuer = false)
        {
            // BERNode.Parse is evaluated before the tag translation, and ToArray forces the
            // iterator, so a null tag throws ArgumentNullException here after parsing. The result
            // is null when no attribute matches.
            return ExtractDistinguishedName(BERNode.Parse(issuer ? cert.IssuerName.RawData : cert.SubjectName.RawData), TranslateRdnNameToOids(attrtagoroid).ToArray());
        }

        public static Boolean IsSelfSigned( this X509Certificate2 cert )
        {
            // Compares the encoded names byte for byte; no signature is checked, and names equal
            // in content but encoded differently give false.
            return Enumerable.SequenceEqual( cert.SubjectName.RawData, cert.IssuerName.RawData );
        }

        private static readonly ObjectIdentifier idRSA = ObjectIdentifier.Parse("1.2.840.113549.1.1.1");

        public static byte [] ComputePKCS1Signature(this X509Certificate2 c, byte [] tobesigned)
        {
            byte[] result;
            var oid = ObjectIdentifier.Parse(c.GetKeyAlgorithm());
            // Only an rsaEncryption key is handled; any other key algorithm throws
            // NotSupportedException.
            if (oid == idRSA)
            {
                using (RSA rsa = c.GetRSAPrivateKey())
                {
                    // SHA-256 with PKCS #1 v1.5 padding; the certificate must carry an RSA private
                    // key.
                    result = rsa.SignData(tobesigned, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            else
            {
                throw new NotSupportedException($"E4536-31: signature algorithm {oid} was not supported.");
            }
            return result;
        }

        public static Boolean VerifyPKCS1Signature( this X509Certificate2 c, byte[] tobesigned, byte[] verifydata )
        {
            bool result;
            var oid = ObjectIdentifier.Parse(c.GetKeyAlgorithm());
            if (oid == idRSA)
            {
                using (RSA rsa = c.GetRSAPublicKey())
                {
                    // Hashing the data with SHA-256 and calling VerifyHash matches what SignData
                    // produces in ComputePKCS1Signature, so the two methods round-trip.
                    result = rsa.VerifyHash(tobesigned.ToSHA256(), verifydata, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            else
            {
                throw new NotSupportedException($"E4536-32: signature algorithm {oid} was not supported.");
            }
            return result;
        }

		public static String ToPrintableString( this X509Certificate2 c )
		{
			if ( c == null ) return null;
			return c.GetCertHashString() + " " + c.Subject;
		}

		public static String ToDebugString( this X509Certificate2Collection argument )
		{
			var result = new StringBuilder();
			if (argument != null)
			{
				foreach (var item in argument)
				{
					if (0 < result.Length) result.AppendLine();
					// The string is appended as is, so a brace in a subject is kept literally.
					result.Append("D4811-79: " + item.GetCertHashString() + " " + (item.HasPrivateKey ? "*" : "-") + " " + item.Subject.PadRight(36));
				}
			}
			else
			{
				result.Append("R5006-02:NullArgument");
			}
			return result.ToString();
		}

        static IEnumerable<String>TranslateRdnNameToOids(string attrtagoroid)
        {
            // Tags match regardless of case, so "cn" gives 2.5.4.3. As this is an iterator, the
            // null check runs only once the result is enumerated.
            switch ( attrtagoroid?.ToUpper() )
            {
                case null:
                    throw new ArgumentNullException( nameof( attrtagoroid ) );
                case "CN":
                    yield return "2.5.4.3";
                    yield break;
                case "OU":
                    yield return "2.5.4.11";
                    yield break;
                case "O":
                    yield return "2.5.4.10";
                    yield break;
                case "E":
                    yield return "1.2.840.113549.1.9.1";
                    yield break;
                case "L":
                    yield return "2.5.4.7";
                    yield break;
                case "C":
                    yield return "2.5.4.6";
                    yield break;
                case "ST":
                    yield return "2.5.4.8";
                    yield break;
            
            }
            yield return attrtagoroid;
            yield break;
        }

        static String ExtractDistinguishedName( BERNode dn, params string [] oids )
        {
            String value = null;

            // A Name is a sequence of RDN sets. Flattening the sets yields the type-and-value
            // sequences, and any with fewer than two children are skipped before node 0 is read as
            // the OID and node 1 as the value.
            foreach ( var sn in dn.Nodes.SelectMany( s => s.Nodes ).Where( s => s.Tag == UniversalTags.SEQUENCE && 2 <= s.Nodes.Count ) )
            {
                var oid = sn.Nodes[ 0 ].GetObjectIdentifier();
                if ( oids.Contains( oid.ToString() ) == true )
                {
                    value = ExtractDNValue( sn.Nodes[ 1 ] );
                    // First match wins, so for a name with two CN attributes the one encoded first
                    // is returned.
                    break;
                }
            }

            return value;
        }

        static String ExtractDNValue( BERNode node )
        {
            String result;
            // BMPString holds UTF-16 big-endian; every other string type is decoded as UTF-8.
            if ( node.Tag == UniversalTags.BMPString )
            {
                result = Encoding.BigEndianUnicode.GetString( node.Value );
            }
            else
            {
                result = node.GetUTF8String();
            }
            return result;
        }
    }
}
