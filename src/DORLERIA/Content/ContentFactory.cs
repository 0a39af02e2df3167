using DORLERIA.Content.Attributes;
using DORLERIA.Serialization;
using Common;
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace DORLERIA.Content
{
    /// <summary>
    /// Evaluates serialized content to produce content instances.
    /// </summary>
    public static class ContentFactory
    {
        private static readonly Dictionary<String,Type> _map;

        public const String DefaultNamespaceURI = @"quasadex:dorleria";

        static ContentFactory()
        {
            _map = new Dictionary<String, Type>();

            Register(null, @"http://www.w3.org/1999/xhtml", typeof(HtmlContent));
            Register(@"x", DefaultNamespaceURI, typeof(ExternalBindingContent));
            Register(@"interchange", DefaultNamespaceURI, typeof(InterchangeContent));
            Register(@"repository", DefaultNamespaceURI, typeof(RepositoryBindingContent));
            Register(@"policy", DefaultNamespaceURI, typeof(PolicyContent));
            Register(@"text", DefaultNamespaceURI, typeof(TextContent));
            Register(@"ts", DefaultNamespaceURI, typeof(TimeStampContent));
        }

        #region Helpers
        private static void Warning(String message) => Log.Warning("{0}", message);
        #endregion

        /// <summary>
        /// Solely here to allow other assemblies to supply hooks into this space.
        /// </summary>
        public static void Initialize()
        {
        }
        
        /// <summary>
        /// This is exposed so that other parties can augment the content model by
        /// registering new/different content evaluation types.
        /// </summary>
        /// <param name="name">The local name of the content element to be mapped.</param>
        /// <param name="nsuri">The namespace URI of the content element being mapped.</param>
        /// <param name="type">The type used to process content resident at the mapped name/nsuri.</param>
        public static void Register(String name, String nsuri, Type type)
        {
            // Null name registers a namespace-wide fallback keyed by the URI alone; otherwise the
            // key is "nsuri:name". Re-registering replaces the earlier type, and the map is not
            // locked.
            var key = name==null ? nsuri : $"{nsuri}:{name}";
            _map[key] = type;
        }

        #region Content Object Factory - primarilly intended to be used within the container object de-serializer.
        public static Object Load(XmlReader reader)
        {
            // The exact element key is tried first, then the namespace-only fallback, so any
            // element in the XHTML namespace becomes HtmlContent.
            var key = $"{reader.NamespaceURI}:{reader.LocalName}";

            if (!_map.TryGetValue(key, out Type type) && !_map.TryGetValue(reader.NamespaceURI, out type))
            {
                Warning($"W2377-08: DORLERIA content element {key.Quote()} was mapped to generic content.");
                type = typeof(GenericContent);
            }

            // Mapped types need a public parameterless constructor and must implement
            // IXmlSerializable, otherwise this throws.
            var instance = (IXmlSerializable)Activator.CreateInstance(type);
            instance.ReadXml(reader);

            return instance;
        }

        public static Object CreateHtml(String htmlstring) => new HtmlContent(htmlstring);
        #endregion
    }
}
