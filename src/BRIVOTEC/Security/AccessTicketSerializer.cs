using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Common;
using Serialization.BER;
using BRIVOTEC.Security.Data;
using BRIVOTEC.Security.Exceptions;

namespace BRIVOTEC.Security
{
    /// <summary>
    /// Converts a decoded BER token structure to a contingent ticket.
    /// </summary>
    public static class AccessTicketSerializer
    {
        #region ASN.1 encoding

        /// <summary>
        /// RSA asymmetric cipher algorithm identifier.
        /// </summary>
        public static readonly ObjectIdentifier RSA = ObjectIdentifier.Parse("1 2 840 113549 1 1 1");
        /// <summary>
        /// Eliptic curve cipher algoritm identifier.
        /// </summary>
        public static readonly ObjectIdentifier EC = ObjectIdentifier.Parse("1.2.840.10045.2.1");

        /// <summary>
        /// Encodes a contingent access-ticket.
        /// </summary>
        /// <param name="ticket">Decoded contingent access-ticket structure.</param>
        /// <returns>Encoded access-ticket structure.</returns>
        public static byte[] EncodeTicket(IContingentAccessTicket ticket)
        {
            // The ticket is re-encoded from its fields, so the result only matches the signed
            // bytes if GetTicketTbs keeps the encoding order used at signing.
            BERNode node;

            // create a tbs sequence
            node = BERNode.CreateSequence();

            // add tbs data fields
            node.Nodes.AddRange(GetTicketTbs(ticket));

            // add signatures
            node.Nodes.Add(BERNode.CreateSetOf(ticket.Signatures.Select(EncodeSignature).ToArray()));

            // return the encoded access-ticket
            return node.GetOuterBytes();
        }

        /// <summary>
        /// Decodes an access-ticket and verifies the signatures.
        /// </summary>
        /// <param name="content">Contingent access-ticket as encoded by the ContingentAccessTicket structure.</param>
        /// <param name="certlookup">Function that can find a certificate based on its key identifier.</param>
        /// <param name="clientcert">If an existing ctentnigent ticket is decoded it may be supplied here as it normally can not be found in a local certificate store.</param>
        /// <param name="certinsert">Function that can save a certificate for subsequent lookups.</param>
        /// <returns>Decoded contingent access-ticket structure.</returns>
        public static IContingentAccessTicket DecodeTicket(byte[] content, Func<string, X509Certificate2> certlookup = null, X509Certificate2 clientcert = null, Func<X509Certificate2, bool> certinsert = null)
        {
            // Element 0, the version, is not read, and its value is not checked.
            BERNode node = BERNode.Parse(content);
            BERNode entry;
            BERNodeCollection entries = node.Nodes;
            ContingentAccessTicket ticket = new ContingentAccessTicket();

            // monotonically increasing number per each successful access-ticket decode
            ticket.ID = ObjectNumberFactory.GetNextID();

            // iterate pointer, begin at element 1

            // ASN.1 SEQUENCE is compulsory.
            for (int pointer = 1, size = 1; pointer < entries.Count; pointer++)
            {
                entry = entries[pointer];

                // Holds the state of a small parser over the fixed field order; state 5 loops over
                // any number of optional groups or quota elements until a node with another tag is
                // treated as the signature set.
                switch (size)
                {
                    case 1:
                        {
                            ticket.ContingentName = entry.GetUTF8String();
                            size = 2;
                            break;
                        }

                    case 2:
                        {
                            ticket.UserName = entry.GetUTF8String();
                            size = 3;
                            break;
                        }

                    case 3:
                        {
                            ticket.UserKey = new RawPublicKeyInfo(entry.GetOuterBytes(), CubeNetKeyFormat.SubjectPublicKey);
                            size = 4;
                            break;
                        }

                    case 4:
                        {
                            ticket.CreatedTime = entry.GetGeneralizedTime();
                            size = 5;
                            break;
                        }

                    case 5:

                        // optional contingent group names
                        if (entry.Tag == UniversalTags.CS0C)
                        {
                            ticket.GroupNames = DecodeSefOf(entry, n => n.GetUTF8String());
                        }

                        // optional quota constraint
                        else if (entry.Tag == UniversalTags.CS1C)
                        {
                            ticket.Quota = DecodeQuota(entry);
                        }
                        else
                        {
                            // set of signatures
                            ticket.Signatures = DecodeSefOf(entry, DecodeSignature);
                            size = 6;
                        }

                        break;

                    case 6:
                        // Anything after the signature set is rejected.
                        throw new InvalidOperationException("E5242-08: unexpected node.");
                }
            }

            // decoded the origial ticket content

            ticket.TicketKey = content.ToSHA256();

            // add public keys to ctx from certificates in signatures (optional)
            if (certinsert != null)
            {
                // Assumes a signature set was decoded; a ticket whose elements end before it
                // leaves Signatures unset.
                foreach (var s in ticket.Signatures)
                {
                    byte[] cert = s.SignerCertificate;
                    if (cert != null)
                    {
                        // Certificates are inserted before validation, so the lookup can find
                        // signers that the ticket itself carries.
                        certinsert(new X509Certificate2(cert));
                    }
                }
            }

            if (certlookup != null)
            {
                // validate signatures use a lookup-function to find the key
                ticket.ValidateSignatures(certlookup);
            }

            // A supplied client certificate wins over the lookup by the user key identifier.
            if (clientcert != null)
            {
                ticket.ClientCertificate = clientcert;
            }
            else if (certlookup != null)
            {
                // add client-certificate to context for account lookup
                ticket.ClientCertificate = certlookup(ticket.UserKey.KeyIdentifier);
            }

            return ticket;
        }

        /// <summary>
        /// Computes a signature for the tbs sequence.
        /// </summary>
        /// <param name="tbs">DER encoded DER bytes.</param>
        /// <param name="cert">Signer certificate.</param>
        /// <returns>Encoded bytes.</returns>
        public static byte[] ComputeSignature(byte[] tbs, X509Certificate2 cert)
        {
            byte[] signature;

            ObjectIdentifier keyoid = ObjectIdentifier.Parse(cert.GetKeyAlgorithm());

            // sign the BER encoded tbs sequence 

            // RSA or EC signature scheme with SHA-256 digest

            // .NET: PKCS #1 v1.5 ~= cube RSASSA v1.5
            // https://en.wikipedia.org/wiki/RSA_(cryptosystem)#Signing_messages
            if (keyoid == RSA)
            {
                using (RSA rsa = cert.GetRSAPrivateKey())
                {
                    // PKCS #1 v1.5 over SHA-256; ValidateSignature must use the same padding and
                    // hash.
                    signature = rsa.SignData(tbs, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            else if (keyoid == EC)
            {
                // generic interface
                using (var ecdsa = cert.GetECDsaPrivateKey())
                {
                    // Signs with the default ECDSA signature format of .NET; verification uses the
                    // same format.
                    signature = ecdsa.SignData(tbs, HashAlgorithmName.SHA256);
                }
            }
            else
            {
                throw new NotSupportedException($"E4761-11: asymmetric key algorithm {keyoid} was not supported.");
            }

            return signature;
        }

        /// <summary>
        /// Signs a contingent access-ticket.
        /// </summary>
        /// <param name="tbsticket">The TBS sequence to be signed.</param>
        /// <param name="cert">Certificate used for signing.</param>
        /// <param name="ts">Unique timestamp of signature.</param>
        /// <returns>Created signature structure.</returns>
        /// <remarks>
        /// This function is used by the host when a ticket is created.
        /// </remarks>
        public static AccessTicketSignature SignTicket(IEnumerable<BERNode> tbsticket, X509Certificate2 cert, DateTime ts)
        {
            // unique signature

            AccessTicketSignature s = new AccessTicketSignature()
            {
                KeyIdentifier = CubeNetSecurityConverter.GetKeyIdentifier(cert),
                SignerCertificate = cert.RawData,
                SignatureTime = ts,

                SignatureType = 1
            };

            // prepare a tbs ASN.1 sequence
            int count = GetNumberOfElementsTbs(tbsticket);

            // concat the data in tbsticket up to the signature element with the signature tbs data
            BERNode tbs = BERNode.CreateSequence(tbsticket.Take(count).Concat(GetSignatureTbs(s)).ToArray());

            // add signed data
            s.VerifyData = ComputeSignature(tbs.Value, cert);

            return s;
        }

        /// <summary>
        /// Validates a signature of a tbs sequence.
        /// </summary>
        /// <param name="tbsticket">The TBS sequence to be verified.</param>
        /// <param name="s">The signature to be verified.</param>
        /// <param name="certlookup">Function that returns signer certificates, or null.</param>
        /// <returns>True if the signature checks out.</returns>
        public static bool ValidateSignature(IEnumerable<BERNode> tbsticket, AccessTicketSignature s, Func<string, X509Certificate2> certlookup)
        {
            if (certlookup == null)
            {
                throw new ArgumentException("E4761-16: certificate lookup unavailable.");
            }

            // prepare a tbs ASN.1 sequence
            BERNode tbs = BERNode.CreateSequence();

            // concat tbsticket and signature tbs data
            tbs.Nodes.AddRange(tbsticket);
            // Must append the signature fields in the same order as SignTicket, or every check
            // fails.
            tbs.Nodes.AddRange(GetSignatureTbs(s));

            bool isvalid;

            // The caller must pass only the tbs elements; a trailing signature set would become
            // part of the verified data.
            byte[] tbsdata = tbs.Value;

            // consult host cert-inventory
            X509Certificate2 inv = certlookup(s.KeyIdentifier.ToBase32());
            if (inv != null)
            {
                // extract public key of known signer certificate
                ObjectIdentifier keyoid = ObjectIdentifier.Parse(inv.GetKeyAlgorithm());

                // both RSA and .NET is using PKCS #1 v1.5 and SHA-256
                if (keyoid == RSA)
                {
                    using (RSA rsa = inv.GetRSAPublicKey())
                    {
                        isvalid = rsa.VerifyData(tbsdata, s.VerifyData, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    }
                }
                else if (keyoid == EC)
                {
                    using (var ecdsa = inv.GetECDsaPublicKey())
                    {
                        isvalid = ecdsa.VerifyData(tbsdata, s.VerifyData, HashAlgorithmName.SHA256);
                    }
                }
                else
                {
                    throw new NotSupportedException($"E4761-14: asymmetric key algorithm {keyoid} was not supported.");
                }
            }
            else
            {
                // A signer absent from the lookup is an exception, not a false result.
                throw new AccessTicketException($"E4761-13: CUBE access-ticket signer {s.KeyIdentifier.ToBase32()} unavailable.");
            }

            return isvalid;
        }

        /// <summary>
        /// Gets the TBS-data for all elements except for signatures.
        /// </summary>
        /// <param name="ticket">The contingent access-ticket to get tbs data for.</param>
        /// <returns>Encoded nodes.</returns>
        public static IEnumerable<BERNode> GetTicketTbs(IContingentAccessTicket ticket)
        {
            var nodes = new List<BERNode>();

            // Version 1 must match CreateTicket so that re-encoded tickets verify.
            nodes.Add(BERNode.CreateSignedInteger(1L));

            // [0]: ContingentName
            nodes.Add(BERNode.CreateUTF8String(ticket.ContingentName));
            // [1]: UserName
            nodes.Add(BERNode.CreateUTF8String(ticket.UserName));
            // [2]: UserKey
            nodes.Add(BERNode.Parse(ticket.UserKey.Encoded));
            // [3]: CreatedTime
            nodes.Add(BERNode.CreateGeneralizedTime(ticket.CreatedTime));

            // [4]: GroupNames (optional)
            string[] groupnames = ticket.GroupNames;
            if (groupnames != null && groupnames.Any())
            {
                nodes.Add(EncodeGroupNames(groupnames));
            }

            // [5] Quota (optional)
            QuotaAssertion quota = ticket.Quota;
            if (quota != null)
            {
                nodes.Add(EncodeQuota(quota));
            }

            return nodes;
        }

        /// <summary>
        /// Encodes a quota constraint assertion.
        /// </summary>
        /// <param name="quota">Quota constraint.</param>
        /// <returns>ASN.1 data node.</returns>
        public static BERNode EncodeQuota(QuotaAssertion quota)
        {
            // Quota uses the context tag CS1C; that tag is how DecodeTicket tells it apart from
            // group names.
            return BERNode.CreateSetOf(UniversalTags.CS1C, new[]
            {
                // quota {int64}
                BERNode.CreateSignedInteger(quota.Quota),
                // capacity {int64}
                BERNode.CreateSignedInteger(quota.Capacity)
            });
        }

        /// <summary>
        /// Encodes a list of group names.
        /// </summary>
        /// <param name="names">List of names.</param>
        /// <returns>ASN.1 encoded node.</returns>
        public static BERNode EncodeGroupNames(IEnumerable<string> names)
        {
            return BERNode.CreateSetOf(
                UniversalTags.CS0C, 
                // groupnames [12] SET OF GroupName  
                names.Select(g => BERNode.CreateUTF8String(g)).ToArray()); ;
        }

        /// <summary>
        /// Gets the left-to-right tbs blocks for a signature structure.
        /// </summary>
        /// <param name="signature">A signature complete with its unique identifiers.</param>
        /// <returns>Tbs data.</returns>
        public static IEnumerable<BERNode> GetSignatureTbs(AccessTicketSignature signature)
        {
            // keyIdentifier {byte[]}
            yield return BERNode.CreateOctetString(signature.KeyIdentifier);  
            // signature-scheme {int64}
            yield return BERNode.CreateSignedInteger(signature.SignatureType);   
            // signature-time {DateTime}
            yield return BERNode.CreateGeneralizedTime(signature.SignatureTime);  
        }

        /// <summary>
        /// Encodes a contingent access-ticket signature structure.
        /// </summary>
        /// <param name="signature">Decoded contingent access-ticket signature.</param>
        /// <returns>Encoded signature.</returns>
        public static BERNode EncodeSignature(AccessTicketSignature signature)
        {
            BERNode node = BERNode.CreateSequence(GetSignatureTbs(signature).ToArray());

            // unique signature value
            node.Nodes.Add(BERNode.CreateOctetString(signature.VerifyData));

            // optional signer certificate
            byte[] signercert = signature.SignerCertificate;
            if (signercert != null)
            {
                node.Nodes.Add(BERNode.CreateOctetString(signercert));
            }

            return node;
        }

        // decode a contingent access-ticket signature from its encoded node
        static AccessTicketSignature DecodeSignature(BERNode node)
        {
            // key-identifier { byte[] }
            // signature-type { int32 }
            // signature-time { datetime }
            // verify-data { byte[] }
            // certificate  { der-blob } optional
            BERNodeCollection entries = node.Nodes;

            AccessTicketSignature s = new AccessTicketSignature();
            // CS00
            s.KeyIdentifier  = entries[0].Value;
            // CS01
            s.SignatureType = entries[1].GetInt32();
            // CS02
            s.SignatureTime = entries[2].GetGeneralizedTime();
            // CS03
            s.VerifyData = entries[3].Value;
            // CS04
            if (4 < entries.Count)
            {
                s.SignerCertificate = entries[4].Value;
            }
            return s;
        }

        static E[] DecodeSefOf<E>(BERNode cont, Func<BERNode, E> conv)
        {
            return cont.Nodes.Select(conv).ToArray();
        }

        /// <summary>
        /// Returns the number of TBS elements in a V3 list.
        /// </summary>
        /// <param name="tbsticket">Decoded list of elements.</param>
        /// <returns>Element count.</returns>
        static int GetNumberOfElementsTbs(IEnumerable<BERNode> tbsticket)
        {
            int count = 0;
            foreach (BERNode node in tbsticket)
            {
                // Stops at the first SET OF; a group or quota node carrying that tag would cut the
                // count short.
                if (node.Tag == UniversalTags.SET_OF)
                {
                    break;
                }
                count++;
            }
            return count;
        }

        /// <summary>
        /// Decodes a quota constraint.
        /// </summary>
        /// <param name="node">Encoded node.</param>
        /// <returns>Quota constraint.</returns>
        static QuotaAssertion DecodeQuota(BERNode node)
        {
            return new QuotaAssertion()
            {
                Quota = node.Nodes[0].GetInt64(),
                Capacity = node.Nodes[1].GetInt64()
            };
        }
        #endregion
    }
}
