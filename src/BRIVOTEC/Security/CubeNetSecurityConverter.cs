using Common;
using Common.X509;
using Serialization.BER;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace BRIVOTEC.Security;
public static class CubeNetSecurityConverter
    {
    /// <summary>
    /// Extracts the SubjectPublicKeyInfo portion of the BER encoded X509Certificate.
    /// </summary>
    /// <param name="x509encoded">C509Certificate2 DER encoded bytes.</param>
    /// <returns>BER encoded bytes of the certificates SubjectPublicKeyInfo.</returns>
    public static byte[] GetSubjectPublicKeyInfo(byte[] x509encoded)
        {
        // Nodes[0] is the certificate's TBSCertificate and Nodes[6] its subjectPublicKeyInfo. This
        // holds only when the optional version field is present; without it the index would select
        // the wrong element.
        return BERNode.Parse(x509encoded).Nodes[0].Nodes[6].GetOuterBytes();
        }

    /// <summary>
    /// Extracts the SHA1 hash of the SubjectPublicKeyInfo, aka the KeyIdentifier, from a certificate.
    /// </summary>
    /// <param name="cert">Certificate to extract the KeyIdentifier from.</param>
    /// <returns>bytes of the KeyIdentifier.</returns>
    public static byte[] GetKeyIdentifier(this X509Certificate2 cert)
        {
        // Both overloads hash the outer SPKI encoding, so identifiers from a certificate and from
        // raw SPKI bytes agree.
        return cert.GetOuterKeyIdentifier();
        }

    /// <summary>
    /// Extracts the SHA1 hash of the SubjectPublicKeyInfo, aka the KeyIdentifier, from the supplied SubjectPublicKeyInfo (either
    /// raw or an X509Certificate object).
    /// </summary>
    /// <param name="spki">The raw SubjectPublicKeyInfo or X509Certificate bytes.</param>
    public static byte[] GetKeyIdentifier(byte[] spki)
        {
        BERNode node = BERNode.Parse(spki);
        // A certificate parses to three top-level nodes (tbs, signature algorithm, signature), so
        // three children mean a whole certificate. Any other count is hashed as raw SPKI.
        if (3 == node.Nodes.Count)
            {
            // The outer bytes keep the tag and length, so the hash covers the whole encoded SPKI.
            spki = node.Nodes[0].Nodes[6].GetOuterBytes();
            }
        return spki.ToSHA1();
        }

    public static string GetContingentName(this X509Certificate2 cert,bool nothrow=false)
        {
        string? dn= cert.GetRelativeDistinguishedName("O");
        // With nothrow set, a missing O attribute returns null despite the non-nullable return
        // type.
        if (dn == null && nothrow==false)
            {
            throw new ApplicationException("E4762-05: contingent name not present in certificate.");
            }
        return dn;
        }

    /// <summary>
    /// Extracts a valid username from an X.509 certificate.
    /// </summary>
    /// <param name="c">certificate to extract from.</param>
    /// <returns>string representing username. Self-signed certificates get the base32 key identifier appended.</returns>
    public static string GetQualifiedUserName(this X509Certificate2 c)
        {
        string retVal;
        List<string> userNames = GetSubjectAlternateNames(c).ToList();
        if (userNames.Count == 0)
            {
            // The fallback either adds a name or throws, so the empty check after it only guards
            // the list state.
            userNames.Add(ExtractCommonName(BERNode.Parse(c.SubjectName.RawData)));
            }
        if (userNames.Count == 0)
            {
            throw new ArgumentException("R5087-17: unable to extract username from X.509 certificate.");
            }
        // Only the first alternative name is used; any later ones are ignored.
        retVal=userNames.First();

        // Self-signed certificates have no issuer vouching for the name, so the key identifier is
        // appended. For example, a name "node" becomes "node/" plus the base32 of the SHA1 hash.
        if (c.IsSelfSigned())
            {
            //to avoid collisions with same-named identities, the answer is self-signed
            //we need an identity disambiguator.
            retVal = retVal + "/" + c.GetOuterKeyIdentifier().ToBase32();
            }

        return retVal;
        }

        /// <summary>
        /// Extracts ALL of the Subject Alternative Names from an X.509 certificate (2.5.29.17).  These are all the UTF8 and IA5-String entries.
        /// </summary>
        public static IEnumerable<string> GetSubjectAlternateNames(X509Certificate2 c)
            {
            // Only the Subject Alternative Name extension is read, and every matching extension
            // contributes names.
            foreach (var e in c.Extensions.Cast<X509Extension>().Where(e=> { return e.Oid.Value == "2.5.29.17"; }))
                {
                BERNode n = BERNode.Parse(e.RawData);
                foreach(var s in n.Nodes)
                    {
                    // Entries with both listed tags are decoded as UTF-8. Entries with other tags
                    // are skipped silently.
                    if (s.Tag == UniversalTags.CS1P)
                        {
                        yield return s.GetUTF8String();
                        }
                    if (s.Tag == UniversalTags.CS2P)
                        {
                        yield return s.GetUTF8String();
                        }
                    }
                }
            }

        /// <summary>
        /// Extracts common name from the certificates Relative Distinuished Name.
        /// </summary>
        /// <param name="dn">BER encded relative distinguished name.</param>
        /// <returns>common name.</returns>
        static string ExtractCommonName(BERNode dn)
            {
            string? username=null;
            // The query walks each RDN set down to its attribute sequences. Sequences with fewer
            // than two children are skipped, so the type and value indexes below are always
            // present.
            foreach (var s in from rdn in dn.Nodes from s in rdn.Nodes where s.Tag == UniversalTags.SEQUENCE && 2 <= s.Nodes.Count  select s)
                {
                ObjectIdentifier i1 = s.Nodes[0].GetObjectIdentifier();
                if (i1.CompareTo("2.5.4.3") == 0)
                    {
                    //common name - default for cert subject . CN is a string, ergo, its not unique per certificate. 
                    username = ExtractDNValue(s.Nodes[1]);
                    break;
                    }
                // An email address attribute is also accepted. Whichever of CN or email comes
                // first in the name wins.
                if (i1.CompareTo("1.2.840.113549.1.9.1") == 0)
                    {
                    username = ExtractDNValue(s.Nodes[1]);
                    break;
                    }
                }
            if (username == null)
                {
                throw new ArgumentException("E5142-06: unable to extract common-name from distinguished-name.");
                }
            return username;
            }

        static string ExtractDNValue(BERNode node)
            {
            string dnv;
            // BMPString holds UTF-16 big-endian text and would be garbled as UTF-8. All other
            // string types are decoded as UTF-8.
            if (node.Tag == UniversalTags.BMPString)
                {
                dnv = Encoding.BigEndianUnicode.GetString(node.Value);
                }
            else
                {
                dnv = node.GetUTF8String();
                }

            return dnv;
            }
        }
