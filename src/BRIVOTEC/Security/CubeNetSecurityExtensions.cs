/*
 * Builds a PublicKeyDetails for a CubeNetPublicKeyInfo, reading the algorithm OID from the encoded
 * SubjectPublicKeyInfo and the bit length from the key object.
 */
using Common;
using Common.X509;
using BRIVOTEC.Security.Data;
namespace BRIVOTEC.Security;

    /// <summary>
    /// Security CIDS Specific Extensions.
    /// </summary>
    public static class CubeNetSecurityExtensions
    {
    public static PublicKeyDetails GetPublicKeyDetails(this CubeNetPublicKeyInfo pkinfo)
        {
        Serialization.BER.BERNode spki;
        switch (pkinfo.Format)
            {
            case CubeNetKeyFormat.SubjectPublicKey:
            {
            spki = Serialization.BER.BERNode.Parse(pkinfo.Encoded);
            break;
            }
            case CubeNetKeyFormat.X509EncodedCertificate:
            {
            // For a whole certificate, the SubjectPublicKeyInfo is the seventh child of its first
            // child, the same path GetSubjectPublicKeyInfo uses.
            spki = Serialization.BER.BERNode.Parse(pkinfo.Encoded).Nodes[0].Nodes[6];
            break;
            }
            // Unknown formats are treated as a bare SubjectPublicKeyInfo.
            default:
            {
            spki = Serialization.BER.BERNode.Parse(pkinfo.Encoded);
            break;
            }
            }
        PublicKeyDetails res = new PublicKeyDetails();
        // The SPKI's first child is the AlgorithmIdentifier sequence, whose first element is the
        // key algorithm OID.
        res.AlgorithmOID = spki.Nodes[0].Nodes[0].GetObjectIdentifier().ToString();
        // Key objects that are neither RSA nor ECDsa leave KeyBitLength unassigned.
        switch (pkinfo.KeyObject)
            {
            case System.Security.Cryptography.RSA pkrsa:
            {
            res.KeyBitLength = pkrsa.KeySize;
            break;
            }
            case System.Security.Cryptography.ECDsa pkec:
            {
            res.KeyBitLength = pkec.KeySize;
            break;
            }
            }
        return res;
        }
    }
