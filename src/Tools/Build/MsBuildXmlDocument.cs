using System;
using System.Xml;

namespace Tools.Build
{
    /// <summary>
    /// Provide MSBuild support utility methods for XML document instance.
    /// </summary>
    public class MsBuildXmlDocument : XmlDocument
    {
        private readonly Lazy<XmlNamespaceManager> _nsmgr;

        /// <summary>
        /// Gets the MSBuild namespace manager.
        /// </summary>
        /// <value>
        /// The nsmgr.
        /// </value>
        public XmlNamespaceManager NSMGR => _nsmgr.Value;

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public MsBuildXmlDocument()
        {
            // The manager is built on first use on this document's NameTable.
            _nsmgr = new Lazy<XmlNamespaceManager>(this.ValidateNamespaceManager);
        }

        // Construct default namespace manager for this XML document.
        private XmlNamespaceManager ValidateNamespaceManager()
        {
            var nsmgr = new XmlNamespaceManager(this.NameTable);
            // This mapping lets queries like //z:ClCompile match elements in the MSBuild default
            // namespace.
            nsmgr.AddNamespace("z", MsBuildProjectLoader.MsBuildNamespaceURI);
            return nsmgr;
        }
    }
}
