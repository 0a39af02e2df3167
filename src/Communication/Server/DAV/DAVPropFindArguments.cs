using System.Collections.Generic;
using System.Xml;
using Common;

namespace Communication.Server.DAV
{
    /// <summary>
    /// Parsed view of a PROPFIND body: named properties, the allprop flag and whether lockdiscovery
    /// was asked for.
    /// </summary>
    public class DAVPropFindArguments
    {
        /// <summary>
        /// Keyed by NamedPropInfo.Key so a property named twice in one request is kept once, first
        /// occurrence wins.
        /// </summary>
        private readonly Dictionary<string, NamedPropInfo> _requestedprops = new Dictionary<string, NamedPropInfo>();

        /// <summary>
        /// Requested property names for a propfind request.
        /// </summary>
        public IEnumerable<NamedPropInfo> RequestedProps
        {
            get
            {
                return _requestedprops.Values;
            }
        }

        /// <summary>
        /// All properties were requested.
        /// </summary>
        public bool AllRequested { get; private set; }

        /// <summary>
        /// Lockdiscovery is flagged here rather than added to RequestedProps.
        /// </summary>
        public bool LockDiscovery { get; private set; }
        
        /// <summary>
        /// defaults AllRequested to true
        /// </summary>
        /// 
        public DAVPropFindArguments()
        {
            // Default to true, if prop xml body not provided it means to get all props
            AllRequested = true;
        }

        /// <summary>
        /// reads the WebDAV propfind xml to see what properties are being requested.
        /// </summary>
        /// <param name="reader"></param>
        public void ReadXml(XmlReader reader)
        {
            // Once a body is read, only an explicit allprop turns AllRequested back on; a body
            // holding just prop asks for the listed names only.
            AllRequested = false;
            reader.MoveToContent();
            int depth = reader.Depth;
            // Throws XmlException if the root is not DAV:propfind.
            reader.ReadStartElement("propfind", "DAV:");
            reader.MoveToContent();
            //Parse the requested props.
            int readingstate = 0;
            // Loop ends when the reader climbs back to the propfind level, i.e. at its end tag.
            while (reader.Depth > depth)
            {
                if (readingstate == 0)
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (reader.LocalName == "prop")
                        {
                            reader.ReadStartElement();
                            readingstate = 1;
                        }
                        else if (reader.LocalName == "allprop")
                        {
                            AllRequested = true;
                            reader.Skip(); // Advances the reader to the next node; skipping any child nodes.
                        }
                        else
                        {
                            Log.Trace("ignore '{0}' in propfind.", reader.LocalName);
                            reader.Skip();
                        }
                    }
                    else
                    {
                        reader.Read();
                    }
                }
                else if (readingstate == 1)
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (reader.NamespaceURI == "DAV:" && reader.LocalName == "lockdiscovery")
                        {
                            LockDiscovery = true;
                        }
                        else
                        {
                            NamedPropInfo info = new NamedPropInfo(reader);
                            if (!_requestedprops.ContainsKey(info.Key))
                            {
                                _requestedprops[info.Key] = info;
                            }
                        }
                        // Skip consumes the whole property element, including any child value, so
                        // only its name is recorded.
                        reader.Skip();
                    }
                    else
                    {
                        reader.Read();
                    }
                }
                // Skips whitespace and comments so Depth and NodeType are tested on real content.
                reader.MoveToContent();
            }
        }
    }
}
