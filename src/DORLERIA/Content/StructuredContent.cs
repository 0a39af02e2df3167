using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using DORLERIA.Interfaces;

namespace DORLERIA.Content
{
  /// <summary>
  /// Base of the content elements that have a structure of their own; each reads and writes its
  /// whole element.
  /// </summary>
  public abstract class StructuredContent : IXmlSerializable, IStructuredContent
  {
    public IList<object> Attributes { get; } = new List<object>();

    public XmlSchema GetSchema() => null;

    public abstract void ReadXml(XmlReader reader);

    public abstract void WriteXml(XmlWriter writer);
  }
}
