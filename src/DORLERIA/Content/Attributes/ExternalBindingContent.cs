/*
 * Serializes an identifier as the text of an "x" element. A null or empty identifier writes an
 * empty element, and reading takes the element's text, so an empty element reads back as an empty
 * string rather than null.
 */
using System;

namespace DORLERIA.Content.Attributes
{
  /// <summary>
  /// Structured content for "x" tagged items.
  /// </summary>
  public class ExternalBindingContent : StructuredContent
  {
    /// <summary>
    /// Specified "x" tag-name.
    /// </summary>
    public const string TagName = "x";

    public string Identifier;

    public ExternalBindingContent()
    { }

    public ExternalBindingContent(string identifier)
    {
      Identifier = identifier;
    }

    public override void WriteXml(System.Xml.XmlWriter writer)
    {
      writer.WriteStartElement(TagName);
      if (!String.IsNullOrEmpty(Identifier))
        writer.WriteString(Identifier);
      writer.WriteEndElement();
    }

    public override void ReadXml(System.Xml.XmlReader reader)
    {
      Identifier = reader.ReadElementContentAsString();
    }
  }
}
