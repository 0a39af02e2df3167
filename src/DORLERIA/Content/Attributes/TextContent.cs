using System.Xml;
using System.Xml.Serialization;

namespace DORLERIA.Content.Attributes
{
  /// <summary>
  /// Structured content for "text" tagged items.
  /// </summary>
  public class TextContent : StructuredContent
  {
    /// <summary>
    /// Specified "text" tag-name.
    /// </summary>
    public const string TagName = "text";

    public string Text;

    /// <summary>
    /// Null and empty text both write an empty element; ReadXml then yields an empty string.
    /// </summary>
    public override void WriteXml(XmlWriter writer)
    {
      writer.WriteStartElement(TagName);
      if (!string.IsNullOrEmpty(Text))
        writer.WriteString(Text);
      writer.WriteEndElement();
    }

    public override void ReadXml(XmlReader reader)
    {
      Text = reader.ReadElementContentAsString();
    }
  }
}
