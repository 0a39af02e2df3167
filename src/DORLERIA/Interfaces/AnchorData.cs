/*
 * Serializes a small record of binary identifiers and an optional key-source string to and from
 * one XML element, with every value carried as an attribute. ReadXml and WriteXml use the same
 * four attribute names, and both sides pass the same extra true argument for ekc and spub.
 */
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

using Common.Xml;

namespace DORLERIA.Interfaces
{
    public class AnchorData : IXmlSerializable
    {
        public byte[] Unique;
        public byte[] EncryptionKeyCheck;
        public byte[] SignaturePublicKey;
        public string KeySource;

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        { 
            Unique = reader.GetAttributeBinary32("id");
            EncryptionKeyCheck = reader.GetAttributeBinary32("ekc", true);
            SignaturePublicKey = reader.GetAttributeBinary("spub", true);
            KeySource = reader.GetAttribute("ks");
            // Skip moves the reader past the whole element, so the reader is positioned after it
            // once ReadXml returns.
            reader.Skip();
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("anchor", "quasadex:dorleria");

            writer.WriteAttributeBinary32("id", Unique);
            writer.WriteAttributeBinary32("ekc", EncryptionKeyCheck, true);
            writer.WriteAttributeBinary("spub", SignaturePublicKey, true);
            // ks is written only when KeySource is set; on read, GetAttribute returns null for a
            // missing attribute, so the round trip keeps null.
            if (KeySource != null)
            {
                writer.WriteAttributeString("ks", KeySource);
            }

            writer.WriteEndElement();
        }
    }
}
