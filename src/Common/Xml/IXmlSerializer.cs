/*
 * Writes an object to an XmlWriter and reads one back from an XmlReader.
 */
using System;
using System.Xml;

namespace Common.Xml
{
    public interface IXmlSerializer
    {
        void Write(Object obj, XmlWriter writer);
        Object Read(XmlReader reader);
    }
}
