using System.Xml;

namespace Communication.Server.DAV
{
    /// <summary>
    /// A property named in a PROPFIND request, read from its element.
    /// </summary>
    public class NamedPropInfo
    {
        /// <summary>
        /// Namespace and local name, e.g. "DAV:getcontentlength".
        /// </summary>
        public string Key { get; }

        public NamedPropInfo(XmlReader reader)
        {
            Key = reader.NamespaceURI + reader.LocalName;
        }
    }
}
