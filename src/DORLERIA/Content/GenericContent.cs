using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace DORLERIA.Content
{
  /// <summary>
  /// Content whose element is kept as it was read, namespaces included, and written back unchanged.
  /// </summary>
  public class GenericContent : IXmlSerializable
  {
    /// <summary>
    /// The whole element, as XML text.
    /// </summary>
    public string Xml { get; protected set; }

    public XmlSchema GetSchema() => null;

    /// <summary>
    /// Reads the whole element, leaving the reader past its end tag.
    /// </summary>
    public void ReadXml(XmlReader reader)
    {
      Xml = reader.ReadOuterXml();
    }

    public void WriteXml(XmlWriter writer)
    {
      using (var reader = XmlReader.Create(new StringReader(Xml)))
        writer.WriteNode(reader, true);
    }
  }
}
