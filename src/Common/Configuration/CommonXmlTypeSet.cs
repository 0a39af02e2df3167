/*
 * Exposes four Common.Xml types through ITypeSet.
 */
namespace Common.Configuration
{
    using System;
    using System.Collections.Generic;

    using Common.Xml;

    /// <summary>
    /// Class type-set class for Common.Xml.
    /// </summary>
    public class CommonXmlTypeSet : ITypeSet
    {
        /// <inheritdoc/>
        public IEnumerable<Type> GetTypes()
        {
            // The types are yielded lazily in this fixed order, and each enumeration starts over
            // and produces the same four types.
            yield return typeof(IXmlSerializer);
            yield return typeof(XmlAttributeExtensions);
            yield return typeof(XmlSerializableExtensions);
            yield return typeof(XmlDocumentExtensions);
        }
    }
}
