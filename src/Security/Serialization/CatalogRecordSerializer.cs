/*
 * Converts a CatalogKeyRecord to and from a BER element. Serialize writes the key ID, one key, and
 * then the optional labels, qualifiers, attributes and the key kind's type name. Deserialize reads
 * the same children back by dispatching on their tags. Both sides depend on the private tag
 * constants at the end of the class, so changing a tag in one direction breaks the other.
 * Deserialize does not read the opening tag that Serialize writes, so the caller must position the
 * reader inside the record first.
 */
namespace Security.Serialization
{
    using System;
    using System.Collections.Generic;

    using Common;
    using global::Serialization.BER;

    using Security.Interfaces.Catalogs;

    public class CatalogRecordSerializer
    {
        public CatalogKeyRecord Deserialize(BERReader reader)
        {
            CatalogKeyRecord key = new CatalogKeyRecord();
            List<string> labels = new List<string>();
            List<string> qualifiers = new List<string>();
            List<CatalogAttribute> attributes = new List<CatalogAttribute>();

            // The key ID is the first, untagged child, just as Serialize writes it before any
            // tagged field.
            key.KeyID = reader.ReadOctetString();

            // Each child up to the record's end tag is dispatched on its tag, in any order. An
            // unrecognised tag throws, so a field added to Serialize must also be handled here.
            while (!reader.Read().IsEndTag)
            {
                Tag current = reader.Node.Tag;
                if (current == PrivateKeyTag)
                    key.PrivateKey = reader.Node.Value;
                else if (current == PublicKeyTag)
                    key.PublicKey = reader.Node.Value;
                else if (current == LabelsKeyTag)
                {
                    // Labels and qualifiers are nested containers read up to their own end tag,
                    // and every entry must be a UTF8String or the whole record fails.
                    while (!reader.Read().IsEndTag)
                    {
                        if (reader.Node.Tag != UniversalTags.UTF8String)
                            throw new Exception("expected UTF8String for label.");
                        labels.Add(reader.Node.GetUTF8String());
                    }
                }
                else if (current == QualifiersKeyTag)
                {
                    while (!reader.Read().IsEndTag)
                    {
                        if (reader.Node.Tag != UniversalTags.UTF8String)
                            throw new Exception("expected UTF8String for qualfier.");
                        qualifiers.Add(reader.Node.GetUTF8String());
                    }
                }
                else if (current == AttributeTag)
                {
                    // An attribute element holds an integer kind followed by an octet string
                    // value. ReadEndElement consumes the attribute's closing tag so the outer loop
                    // resumes at the next child.
                    CatalogAttribute attr = new CatalogAttribute();
                    attr.Kind = reader.ReadInt32();
                    attr.Value = reader.ReadOctetString();
                    reader.ReadEndElement();
                    attributes.Add(attr);
                }
                else if (current == KeyKindTag)
                {
                    string typename = reader.ReadUTF8String();
                    reader.ReadEndElement();

                    // Serialize stores only GetType().Name, so the type is rebuilt from that short
                    // name through PartialTypeResolver. Activator.CreateInstance then needs a
                    // parameterless constructor on the resolved type.
                    Type kind = PartialTypeResolver.Resolve(typename);
                    key.KeyKind = Activator.CreateInstance(kind);
                }
                else
                    throw new Exception("unhandled tag " + current + " in catalog.");
            }
            // Absent labels, qualifiers or attributes come back as empty arrays rather than null.
            key.Labels = labels.ToArray();
            key.Qualifiers = qualifiers.ToArray();
            key.Attributes = attributes.ToArray();

            return key;
        }

        public void Serialize(CatalogKeyRecord record, BERWriter writer, Tag tag = null)
        {
            // A record needs at least one key, because exactly one key element is always written.
            if(record.PrivateKey == null && record.PublicKey == null)
                throw new ArgumentException("catalog key record missing key information.");

            tag = tag ?? UniversalTags.SEQUENCE;

            writer.WriteStartElement(tag);

            writer.WriteOctetString(record.KeyID);
            // When both keys are set, only the private key is written, so reading the record back
            // leaves PublicKey unset.
            if(record.PrivateKey != null)
                writer.WriteOctetString(record.PrivateKey, PrivateKeyTag);
            else
                writer.WriteOctetString(record.PublicKey, PublicKeyTag);

            // Null or empty lists are left out entirely, and on reading both cases produce an
            // empty array.
            if (record.Labels != null && record.Labels.Length > 0)
            {
                writer.WriteStartElement(LabelsKeyTag);
                foreach (string v in record.Labels)
                    writer.WriteUTF8String(v);
                writer.WriteEndElement();
            }

            if (record.Qualifiers != null && record.Qualifiers.Length > 0)
            {
                writer.WriteStartElement(QualifiersKeyTag);
                foreach (string v in record.Qualifiers)
                    writer.WriteUTF8String(v);
                writer.WriteEndElement();
            }

            if (record.Attributes != null && record.Attributes.Length > 0)
            {
                // Each attribute is its own APPLICATION 12 element with no surrounding container,
                // unlike labels and qualifiers.
                foreach (CatalogAttribute v in record.Attributes)
                {
                    writer.WriteStartElement(AttributeTag);
                    writer.WriteInteger(v.Kind);
                    writer.WriteOctetString(v.Value);
                    writer.WriteEndElement();
                }
            }

            if (record.KeyKind != null)
            {
                writer.WriteStartElement(KeyKindTag);
                writer.WriteUTF8String(record.KeyKind.GetType().Name);
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }
        /// <summary>
        /// The constructed flag is true for tags that wrap nested content and false for the two key
        /// tags, which hold raw bytes.
        /// </summary>
        private static readonly Tag PrivateKeyTag = new Tag(TagClass.CONTEXT, false, 0);
        private static readonly Tag LabelsKeyTag = new Tag(TagClass.CONTEXT, true, 1);
        private static readonly Tag QualifiersKeyTag = new Tag(TagClass.CONTEXT, true, 2);
        private static readonly Tag PublicKeyTag = new Tag(TagClass.CONTEXT, false, 3);
        private static readonly Tag KeyKindTag = new Tag(TagClass.CONTEXT, true, 4);
        private static readonly Tag AttributeTag = new Tag(TagClass.APPLICATION, true, 12);
    }
}
