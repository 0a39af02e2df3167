/*
 * Writes and reads an elliptic-curve private key in the RFC 5915 ECPrivateKey layout. That layout
 * is a sequence of version 1, the private key as an octet string, the curve OID under context tag
 * [0] and the public key bit string under context tag [1]. Decoding returns only the private key
 * bytes and the curve OID.
 */
namespace Security.Serialization
{
    using Exceptions;
    using global::Serialization.BER;

    public static class Rfc5915Encoding
    {
        public static byte[] EncodePrivateKey(ObjectIdentifier domain, byte[] privatekey, byte[] publickey)
        {
            BERWriter writer = new BERWriter();
            writer.WriteStartSequence();
            writer.WriteInteger(1);

            writer.WriteOctetString(privatekey);
            writer.WriteNode(BERNode.CreateContextSpecific(0, BERNode.CreateObjectIdentifier(domain)));
            writer.WriteNode(BERNode.CreateContextSpecific(1, BERNode.CreateBitString(publickey)));
            writer.WriteEndElement();
            return writer.DocumentNode.GetOuterBytes();
        }

        /// <exception cref="KeyStoreFormatException">E3518-03: private key decoding error.</exception>
        public static byte[] DecodePrivateKey(byte[] data, out ObjectIdentifier domain)
        {
            try
            {
                BERReader reader = new BERReader(data);
                reader.ReadStartSequence();
                reader.ReadInt32();
                byte[] key = reader.ReadOctetString();
                domain = null;
                // Optional fields are matched by tag in any order, and unknown ones are skipped.
                // domain stays null when no [0] element is present.
                while (!reader.Read().IsEndTag)
                {
                    Tag tag = reader.Node.Tag;
                    if (tag == new Tag(TagClass.CONTEXT, true, 0))
                        domain = reader.ReadObjectIdentifier();
                    else if (tag == new Tag(TagClass.CONTEXT, true, 1))
                        reader.ReadOctetString();
                    else
                        reader.Skip();
                }
                return key;
            }
            catch (System.Exception e)
            {
                // Any exception raised while reading is rethrown as KeyStoreFormatException, with
                // the original kept as the inner exception.
                throw new KeyStoreFormatException("E3518-03: private key decoding error.", e);
            }
        }
    }
}
