/*
 * Builds an RFC 5480 SubjectPublicKeyInfo for an elliptic-curve public key. An outer sequence
 * holds an algorithm sequence, made of the EC public key OID and the curve OID, followed by the
 * key as a bit string.
 */
namespace Security.Serialization
{
    using global::Serialization.BER;

    public static class Rfc5480Encoding
    {
        public static byte[] EncodePublicKey(string domainsoid, byte[] key)
        {
            return EncodePublicKey(ObjectIdentifier.Parse(domainsoid), key);
        }

        public static byte[] EncodePublicKey(ObjectIdentifier domain, byte[] key)
        {
            // Same value as ObjectIdentifiers.EC.
            ObjectIdentifier ecsoid = ObjectIdentifier.Parse("1.2.840.10045.2.1");
            BERWriter writer = new BERWriter();
            writer.WriteStartSequence();
            writer.WriteStartSequence();
            writer.WriteNode(BERNode.CreateObjectIdentifier(ecsoid));
            writer.WriteNode(BERNode.CreateObjectIdentifier(domain));
            writer.WriteEndElement();
            writer.WriteNode(BERNode.CreateBitString(key));
            writer.WriteEndElement();

            return writer.DocumentNode.GetOuterBytes();
        }
    }
}
