/*
 * Keeps one location string. It writes the location as the text of a "repository" element, and
 * reading takes that element's text back into Location.
 */
using System.Xml;
using DORLERIA.Interfaces;

namespace DORLERIA.Content.Attributes
{
  /// <summary>
  /// Structured content for "repository" tagged items: the location of a bound repository.
  /// </summary>
  public class RepositoryBindingContent : StructuredContent, IRepositoryBindingContent
  {
    public const string TagName = "repository";

    public string Location { get; set; }

    public RepositoryBindingContent()
    { }

    public RepositoryBindingContent(string location)
    {
      Location = location;
    }

    public override void WriteXml(XmlWriter writer)
    {
      writer.WriteStartElement(TagName);
      // A null or empty Location writes an empty element, which ReadXml reads back as an empty
      // string, not null.
      if (!string.IsNullOrEmpty(Location))
        writer.WriteString(Location);
      writer.WriteEndElement();
    }

    public override void ReadXml(XmlReader reader)
    {
      Location = reader.ReadElementContentAsString();
    }
  }
}
