/*
 * Converts AnchorData to and from XML streams, leaving the element-level reading and writing to
 * the object's own ReadXml and WriteXml.
 */
using System.IO;
using System.Xml;

using DORLERIA.Interfaces;

namespace DORLERIA.Serialization
{
    public class AnchorDataSerializer
    {
        public AnchorData Load(Stream content)
        {
            AnchorData result = new AnchorData();
            using(XmlReader reader = XmlReader.Create(content))
            {
                // Skips any declaration, comments and whitespace so ReadXml starts on the root
                // element.
                reader.MoveToContent();
                result.ReadXml(reader);
            }

            return result;
        }

        public Stream Save(AnchorData data)
        {
            MemoryStream result = new MemoryStream();
            using(XmlWriter writer = XmlWriter.Create(result, new XmlWriterSettings {OmitXmlDeclaration=true, Indent=true }))
            {
                data.WriteXml(writer);
            }

            // Disposing the writer at the end of the using block flushes its output into the
            // stream, and rewinding lets the caller read from the start.
            result.Position = 0;
            return result;
        }

    }
}
