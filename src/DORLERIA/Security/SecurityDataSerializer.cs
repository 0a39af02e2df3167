/*
 * Encodes a cryptogram as a BER sequence of a UTF-8 algorithm name followed by an octet string of
 * key material, and decodes it by reading those two children by position.
 */
using Serialization.BER;

namespace DORLERIA.Security
	{
	public class SecurityDataSerializer
		{
		public Data.CryptogramContent DecodeCryptogram(byte[] content)
			{
			BERNode root = BERNode.Parse(content);
			return new Data.CryptogramContent()
				{
				Algorithm = root.Nodes[0].GetUTF8String(),
				KeyMaterial = root.Nodes[1].Value
				};
			}
		public byte[] EncodeCryptogram(Data.CryptogramContent cryptogram)
			{
			BERNode n1 = BERNode.CreateUTF8String(cryptogram.Algorithm);
			BERNode n2 = BERNode.CreateOctetString(cryptogram.KeyMaterial);
			return BERNode.CreateSequence(n1, n2).GetOuterBytes();
			}
		}
	}
