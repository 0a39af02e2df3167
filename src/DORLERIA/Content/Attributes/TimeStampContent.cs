/*
 * Serializes a DateTime as an empty "ts" element whose "v" attribute holds the value encoded by
 * DateTimeEncoding.EncodeBase36, and decodes it the same way.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace DORLERIA.Content.Attributes
{
  /// <summary>
  /// Structured content for "ts" tagged items.
  /// </summary>
  public class TimeStampContent : StructuredContent
  {
    public const string TagName = "ts";

    /// <summary>Time-stamp value of this item.</summary>
    public DateTime Value { get; set; }

    public TimeStampContent()
    { }

    public TimeStampContent(DateTime value)
    {
      Value = value;
    }

    public override void ReadXml(XmlReader reader)
    {
      Value = Common.DateTimeEncoding.DecodeBase36(reader.GetAttribute("v"));
      // The value comes only from the attribute, and Skip moves the reader past the whole element.
      reader.Skip();
    }

    public override void WriteXml(XmlWriter writer)
    {
      writer.WriteStartElement(TagName);
      writer.WriteAttributeString("v", Common.DateTimeEncoding.EncodeBase36(Value));
      writer.WriteEndElement();
    }

  }
}
