/*
 * Copies an XML/XHTML document from a reader to a writer. Along the way it replaces script
 * elements that have a src, and link elements that have an href, with inline script or style
 * elements whose content comes from registered embedded resources. Style element text is written
 * raw. Resources are registered by name through WithResource before Execute runs; they are taken
 * from the assembly set by WithResourceAssembly, or else from the compactifier's own assembly, so
 * WithResourceAssembly must be called first. Text at depth zero is dropped, and node types other
 * than elements, text and whitespace, such as comments, are never copied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;

namespace Common.Html
{
    public class HtmlCompactifier
    {
        class ResourceEntry
        {
            public readonly string Name;

            /// <summary>
            /// The stream is read once, on first access to Content, and the text is cached after
            /// that.
            /// </summary>
            readonly Lazy<string> _content;

            public string Content => _content.Value;

            public ResourceEntry(string name, Stream content)
            {
                this.Name = name;
                this._content = new Lazy<string>(() =>
                {
                    return new StreamReader(content).ReadToEnd();
                });
            }
        }

        readonly Dictionary<string, ResourceEntry> _map;
        Assembly? _assembly;

        public HtmlCompactifier()
        {
            this._map = new Dictionary<string, ResourceEntry>();
        }

        public HtmlCompactifier WithResourceAssembly(Assembly assembly)
        {
            this._assembly = assembly;
            return this;
        }

        public HtmlCompactifier WithResource(string name)
        {
            var assembly = this._assembly ?? this.GetType().Assembly;
            // A missing resource fails here, at registration, rather than later during Execute.
            var stream = assembly.GetResourceStream(name)
                ?? throw new FileNotFoundException($"Resource {name.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} was not found.");
            // Dictionary.Add throws on a duplicate name. The name must equal the src or href
            // attribute text exactly, or TryReplaceScript will not find it.
            _map.Add(name, new ResourceEntry(name, stream));
            return this;
        }

        public void Execute(XmlReader reader, XmlWriter writer)
        {
            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        if (this.ShouldCopyElement(reader, writer))
                        {
                            writer.WriteStartElement(reader.LocalName, reader.NamespaceURI);
                            writer.WriteAttributes(reader, false);
                            // A self-closing element produces no EndElement node, so its end tag
                            // is written here; any other element is closed by the EndElement case
                            // below.
                            if (reader.IsEmptyElement && reader.IsStartElement()) writer.WriteEndElement();
                        }
                        break;
                    case XmlNodeType.EndElement:
                        writer.WriteEndElement();
                        break;

                    case XmlNodeType.Text:
                    case XmlNodeType.Whitespace:
                    case XmlNodeType.SignificantWhitespace:
                        // The depth test drops text that lies outside the root element.
                        if (reader.Depth > 0) writer.WriteString(reader.Value);
                        break;
                }
            }
        }

        private bool ShouldCopyElement(XmlReader reader, XmlWriter writer)
        {
            bool r = true;
            var tag = reader.LocalName;

            if ("script".Equals(tag))
            {
                var href = reader.GetAttribute("src");
                if (string.IsNullOrWhiteSpace(href) == false && this.TryReplaceScript(tag, href, writer))
                {
                    // Only a script written with separate start and end tags has a body to skip; a
                    // self-closing one is already finished.
                    if (reader.IsStartElement() && !reader.IsEmptyElement)
                    {
                        // Skips the original script body so that only the inlined content remains;
                        // the reader stays on the end tag, which the caller's next Read passes.
                        while (reader.NodeType != XmlNodeType.EndElement)
                        {
                            reader.Read();
                        }
                    }
                    // Returning false tells Execute not to copy the original element, because the
                    // inlined replacement was already written.
                    r = false;
                }
            }
            else if ("link".Equals(tag))
            {
                var href = reader.GetAttribute("href");
                if (string.IsNullOrWhiteSpace(href) == false)
                {
                    // Any link with a registered href becomes an inline style element, whatever
                    // its rel value; an unregistered href keeps the original link.
                    r = false == TryReplaceScript("style", href, writer);
                }
            }
            else if ("style".Equals(tag) && reader.IsStartElement() && !reader.IsEmptyElement)
            {
                // The loop begins on the start tag itself and writes text nodes raw until the end
                // tag, so CSS characters such as '>' are not escaped; nested elements inside the
                // style are dropped.
                writer.WriteStartElement("style");

                while (reader.NodeType != XmlNodeType.EndElement)
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Text:
                        case XmlNodeType.Whitespace:
                        case XmlNodeType.SignificantWhitespace:
                            writer.WriteRaw(reader.Value);
                            break;
                    }
                    reader.Read();
                }

                // The reader stays on the end tag, which the caller's next Read passes.
                writer.WriteEndElement();

                r = false;
            }

            return r;
        }

        private bool TryReplaceScript(string tag, string href, XmlWriter writer)
        {
            // An unregistered src or href is only logged, and the caller then keeps the original
            // element.
            if (_map.TryGetValue(href, out var res) == false)
            {
                Log.Warning("[{0}] resource {1} was not found.", this, href.Quote(QuoteFormat.SingleQuoteEscapeDuplicate));
                return false;
            }

            var script = res.Content;

            writer.WriteStartElement(tag);
            writer.WriteString("\r\n");  // Avoid '"<script src="sdf" />' to produce error ('<script src="sdf">' behaves correctly).
            // The resource content is written unescaped, exactly as read from the stream.
            writer.WriteRaw(script);
            writer.WriteString("\r\n");  // Avoid '"<script src="sdf" />' to produce error ('<script src="sdf">' behaves correctly).
            writer.WriteEndElement();

            return true;
        }
    }
}
