/*
 * Extension methods that write an IXmlSerializable to a stream or string and build one back from
 * bytes or a stream, each through an XmlWriter or XmlReader created with fixed settings.
 */
using System;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.IO;

namespace Common.Xml
{
    public static class XmlSerializableExtensions
    {

        public static void ToStream(this IXmlSerializable argument, Stream stream, XmlWriterSettings settings = null)
        {
            // Without settings, the output omits the XML declaration and is not indented.
            settings = settings ?? new XmlWriterSettings()
            {
                OmitXmlDeclaration = true
            };

            using (var writer = XmlWriter.Create(stream, settings))
            {
                argument.WriteXml(writer);
            }
        }

        // not null
        public static Stream ToStream( this IXmlSerializable o )
        {
            var ms = new MemoryStream();
            using ( var wx = XmlWriter.Create( ms, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true } ) )
            {
                o.WriteXml( wx );
            }
            // Rewound to the start for the caller, who owns the returned stream and must dispose
            // it.
            ms.Position = 0;
            return ms;
        }

        public static String ToXml(this IXmlSerializable s)
        {
            var builder = new StringBuilder();
            // Fragment conformance lets the output hold several top-level elements or none.
            var settings = new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true, ConformanceLevel = ConformanceLevel.Fragment };
            using ( var writer = XmlWriter.Create( builder, settings ) )
            {
                s.WriteXml( writer );
            }
            return builder.ToString();
        }

        public static T ToObject<T>( this Byte [] content ) where T : IXmlSerializable, new()
        {
            using ( var xr = XmlReader.Create( new MemoryStream( content ) ) )
            {
                // Positions the reader on the root element before ReadXml takes over.
                xr.MoveToContent();
                var t = new T();
                t.ReadXml( xr );
                return t;
            }
        }

        public static T ToObject<T>( this Stream s ) where T : IXmlSerializable, new()
        {
            using ( var xr = XmlReader.Create( s ) )
            {
                xr.MoveToContent();
                var t = new T();
                t.ReadXml( xr );
                return t;
            }
        }
    }
}
