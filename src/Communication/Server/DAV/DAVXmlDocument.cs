/*
 * An XmlDocument for building and reading WebDAV XML, with a shared namespace manager that binds
 * prefix D to "DAV:" and Z to the Microsoft Win32 property namespace so XPath queries elsewhere
 * can use those prefixes.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;

namespace Communication.Server.DAV
{
    /// <summary>
    /// Provides convenience functions for working with WebDAV XML documents.
    /// </summary>
    public class DAVXmlDocument : XmlDocument
    {
        public const string DavNamespaceURI = "DAV:";
        public const string MsWin32NamespaceURI = "urn:schemas-microsoft-com:";

        /// <summary>
        /// Created once, on the first read of NM; the manager shares the document's NameTable.
        /// </summary>
        private readonly Lazy<XmlNamespaceManager> _nm;

        public XmlNamespaceManager NM
        {
            get { return _nm.Value; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DAVXmlDocument"/> class.
        /// </summary>
        public DAVXmlDocument()
        {
            // Lazy's default mode creates the manager only once even if several threads read NM at
            // the same time.
            _nm = new Lazy<XmlNamespaceManager>(ValidateNamespaceManager);
        }

        /// <summary>
        /// converts the xml within the document into a text string.
        /// </summary>
        public string ToDebugString()
        {
            StringBuilder text = new StringBuilder();
            XmlWriterSettings ws = new XmlWriterSettings()
            {
                Indent = true,
                OmitXmlDeclaration = true,
            };
            using (XmlWriter writer = XmlWriter.Create(text, ws))
            {
                WriteTo(writer);
            }
            return text.ToString();
        }

        /// <summary>
        /// Validates the namespace manager.
        /// </summary>
        private XmlNamespaceManager ValidateNamespaceManager()
        {
            XmlNamespaceManager nm = new XmlNamespaceManager(NameTable);
            nm.AddNamespace("D", DavNamespaceURI);
            nm.AddNamespace("Z", MsWin32NamespaceURI);
            return nm;
        }

        /// <summary>
        /// Initializes the document.
        /// </summary>
        /// <param name="roottag">The roottag.</param>
        public XmlElement Initialize(string roottag)
        {
            var element = CreateElement("D", roottag, DavNamespaceURI);
            // Declaring xmlns:Z on the root lets Z-prefixed elements appended below be written
            // without redeclaring it.
            element.SetAttribute("xmlns:Z", MsWin32NamespaceURI);
            AppendChild(element);
            return element;
        }

        public XmlElement CreateDAVElement(XmlElement parent, string name, string innertext = null, Action<XmlElement> populate = null)
        {
            // Uses the parent's owner document, so this works for an element of any XmlDocument,
            // not only this one.
            var element = parent.OwnerDocument.CreateElement("D", name, DavNamespaceURI);
            parent.AppendChild(element);
            if (innertext != null)
            {
                element.InnerText = innertext;
            }
            // The callback runs after the element is attached and its text set, so it can add
            // children or read its parent.
            if (populate != null)
            {
                populate(element);
            }
            return element;
        }
    }
}
