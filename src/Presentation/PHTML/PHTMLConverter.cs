/*
 * Parses HTML with HtmlAgilityPack and rewrites it as XML or HTML in several forms. Convert builds
 * an html/body page with four divs in a fixed order. CONVERTED is a pruned walk that shows long
 * text blocks and head meta tags. ATTRIBUTES lists every attribute name that walk met. RESULT is a
 * table of the collected Properties. CONTENT is a full copy of elements, attributes and text. The
 * walk must run first, because it fills the attribute-name set and Properties that the next two
 * sections read. TranslateLinks and EnumerateLinks visit every node, take a/href and img/src
 * values, and can rewrite them through a callback.
 */
using Common;
using HtmlAgilityPack;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace Presentation.PHTML
{
    /// <summary>
    /// Converts <a href="https://html-agility-pack.net">HTML</a> input content into PHTML output content.
    /// </summary>
    public class PhtmlConverter
    {
        /// <summary>
        /// Filled by ProcessAttributes during Convert; the set drops duplicates and nothing here
        /// clears it, so names from earlier Convert calls on the same instance stay listed.
        /// </summary>
        private readonly HashSet<string> _attributenames;

        public IEnumerable<string>         AttributeNames { get { return _attributenames; } }
        /// <summary>
        /// When set, Convert records its Host under the key "domain" before parsing.
        /// </summary>
        public Uri                                BaseURI { get; set; }
        /// <summary>
        /// Written only through Collect; setting an existing key replaces its value, so the last
        /// value collected for a name wins.
        /// </summary>
        public NameValueCollection           Properties { get; }
        public PhtmlConverter()
        {
            _attributenames = new HashSet<string>();
            Properties = new NameValueCollection();
        }
        public override string ToString()
        {
            return GetType().Name;
        }
        /// <summary>
        /// Logs only when condition is true; the header pads ToString, the type name, to 30
        /// characters.
        /// </summary>
        protected void         Trace(bool condition, string message, params object [] data)
        {
            if (condition)
                Common.Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }
        protected void       Warning(bool condition, string message, params object[] data)
        {
            if (condition)
                Common.Log.CreateWarning().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }

        /// <summary>
        /// Writes only the full content copy, wrapped in a div of class PHTML; unlike Convert, it
        /// leaves the output stream positioned at its end.
        /// </summary>
        public void ConvertToPHTML(Stream input, Stream output)
        {
            HtmlDocument doc = new HtmlDocument();
            // Passing true lets a byte-order mark in the input choose the encoding.
            doc.Load(input, true);
            XmlWriterSettings xmlWriterSettings = new XmlWriterSettings();
            xmlWriterSettings.Indent = true;
            xmlWriterSettings.Encoding = Encoding.UTF8;
            using (XmlWriter writer = XmlWriter.Create(output, xmlWriterSettings))
            {
                writer.WriteStartElement("div");
                writer.WriteAttributeString("class", "PHTML");
                EmitContent(writer, doc.DocumentNode);
                writer.WriteEndElement();
            }
        }
        /// <summary>
        /// The main method converts source HTML stream to the PHTML output stream.
        /// </summary>
        /// <param name="input">The source stream to be converted.</param>
        /// <param name="rendering">The output disposition (reserved for future use).</param>
        /// <param name="output">The resultant output stream.</param>
        public void Convert(Stream input, int rendering, Stream output)
        {
            // A null BaseURI leaves no domain entry in the RESULT table.
            if (null != BaseURI)
                Collect("domain", BaseURI.Host);
            HtmlDocument doc = new HtmlDocument();
            doc.Load(input, true);
            XmlWriterSettings xmlWriterSettings = new XmlWriterSettings();
            xmlWriterSettings.Indent = true;
            xmlWriterSettings.Encoding = Encoding.UTF8;
            // CloseOutput defaults to false, so disposing the writer flushes it but keeps output
            // open for the rewind below.
            using (XmlWriter writer = XmlWriter.Create(output, xmlWriterSettings))
            {
                writer.WriteStartElement("html");
                writer.WriteStartElement("body");
                writer.WriteStartElement("div");
                writer.WriteAttributeString("id", "CONVERTED");
                // Must come before the ATTRIBUTES and RESULT sections: this walk fills
                // _attributenames and, through ProcessHeadElement, Properties.
                Recurse(writer, doc.DocumentNode);
                writer.WriteEndElement();
                writer.WriteStartElement("div");
                writer.WriteAttributeString("id", "ATTRIBUTES");
                writer.WriteString(AttributeNames.ToSeparatorList(null));
                writer.WriteEndElement();
                writer.WriteStartElement("div");
                writer.WriteAttributeString("id", "RESULT");
                EmitResult(writer);
                writer.WriteEndElement();
                writer.WriteStartElement("div");
                writer.WriteAttributeString("id", "CONTENT");
                // The full copy ignores the pruning rules of Recurse, so script, form and img
                // elements appear here.
                EmitContent(writer, doc.DocumentNode);
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            // Output must be seekable; setting Position on a non-seekable stream throws.
            output.Position = 0L;  // reset to rewind stream so that subsequent readers can see the beginning
        }
        /// <summary>
        /// Translates link attributes found in source stream into a link found in the output stream.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="translate"></param>
        /// <param name="output"></param>
        /// <returns></returns>
        /// <remarks>
        /// This method reads in a source document from a stream and scans it for H(yper)REF 
        /// and SRC links. If an element containing a link is found, this function either 
        /// translates it through the provided 'translate' function, or simply enumerates
        /// available links is none are to be translated. Upon completion, the source document 
        /// is updated with the translated links and serialized to output stream. The caller is 
        /// returned a list of all links that were encountered.
        /// </remarks>
        public List<LinkInfo> TranslateLinks(Stream input, Func<LinkInfo, string> translate, Stream output)
        {
            HtmlDocument document = new HtmlDocument();
            document.Load(input, true);
            // ToList forces the lazy iterator here, so every translation is written into the
            // attributes before Save serializes the document. A malformed link throws before Save
            // runs, and nothing is written to output.
            List<LinkInfo> result = document.DocumentNode.DescendantsAndSelf().SelectMany((HtmlNode e) => ExtractHtmlElementLinks(e, translate)).ToList();
            document.Save(output);
            return result;
        }
        public IEnumerable<LinkInfo> EnumerateLinks(Stream input, Func<LinkInfo, string> translate = null)
        {
            HtmlDocument document = new HtmlDocument();
            document.Load(input, true);
            // The translate callback still runs, but it only changes the in-memory document, which
            // is then discarded.
            return document.DocumentNode.DescendantsAndSelf().SelectMany((HtmlNode e) => ExtractHtmlElementLinks(e, translate)).ToList();
        }
        /// <summary>
        /// Iterator that runs only when enumerated. The tag is upper-cased, so "a" and "A" both
        /// match, and LinkInfo receives the upper-cased name. Only A/href and IMG/src are read. An
        /// element without that attribute yields nothing.
        /// </summary>
        private IEnumerable<LinkInfo> ExtractHtmlElementLinks(HtmlNode node, Func<LinkInfo, string> translate = null)
        {
            string tag = node.Name.ToUpper();
            string attributeName = null;
            switch (tag)
            {
                case "A":
                    attributeName = "href";
                    break;
                case "IMG":
                    attributeName = "src";
                    break;
            }
            if (attributeName != null)
            {
                HtmlAttribute htmlAttribute = node.Attributes[attributeName];
                if (htmlAttribute != null)
                {
                    string value;
                    string link = null;
                    value = htmlAttribute.Value;
                    Uri uri;

                    // RelativeOrAbsolute accepts most text; for example, "img/x.png" becomes a
                    // relative Uri. A value that fails to parse throws and ends the whole
                    // enumeration.
                    if(!Uri.TryCreate(value, UriKind.RelativeOrAbsolute, out uri))
                    {
                        throw new ArgumentException("E4627-11: URI malformed (" + value.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + ").");
                    }
                    LinkInfo li = new LinkInfo(tag, uri);
                    if (translate != null)
                    {
                        link = translate(li);
                        // Only a real change is applied. If the callback returns null or the same
                        // text, the attribute is left alone and WasModified stays false. For
                        // example, "page.html" mapped to "page2.html" sets both TranslatedURI and
                        // the attribute.
                        if (link != null && link != value)
                        {
                            li.TranslatedURI = link;
                            htmlAttribute.Value = link;
                        }
                    }
                    yield return li;
                }
            }
        }
        /// <summary>
        /// Recursive copy. The document node adds only its children, elements keep their name and
        /// attributes, and text is kept. Other node types, such as comments, are dropped.
        /// </summary>
        private void EmitContent(XmlWriter writer, HtmlNode node)
        {
            HtmlNodeType nodeType = node.NodeType;
            if (nodeType == HtmlNodeType.Document)
            {
                EmitContentNodes(writer, node.ChildNodes);
            }
            else if (nodeType == HtmlNodeType.Element)
            {
                writer.WriteStartElement(node.Name);
                EmitContentAttributes(writer, node);
                EmitContentNodes(writer, node.ChildNodes);
                writer.WriteEndElement();
            }
            else if (nodeType == HtmlNodeType.Text)
            {
                // WriteString escapes characters such as < and &, so the text stays character
                // data.
                writer.WriteString(node.InnerText);
            }
        }
        private void EmitContentAttributes(XmlWriter writer, HtmlNode node)
        {
            foreach (HtmlAttribute attribute in node.Attributes)
            {
                // An HTML attribute name that is not a valid XML name makes the writer throw and
                // ends the conversion.
                writer.WriteAttributeString(attribute.Name, attribute.Value);
            }
        }
        private bool IsAttributeReference(string element, string attribute)
        {
            if (!("href" == attribute) && !("src" == attribute))
            {
                return false;
            }
            return true;
        }
        private void EmitContentNodes(XmlWriter writer, HtmlNodeCollection childNodes)
        {
            foreach (HtmlNode childNode in childNodes)
            {
                EmitContent(writer, childNode);
            }
        }
        /// <summary>
        /// One row per key, with one cell for the key and one for its value; an empty Properties
        /// gives an empty table.
        /// </summary>
        private void EmitResult(XmlWriter writer)
        {
            writer.WriteStartElement("table");
            writer.WriteAttributeString("style", "border: 1px solid gray; border-collapse: collapse");
            foreach (string key in Properties.Keys)
            {
                writer.WriteStartElement("tr");
                writer.WriteElementString("td", key);
                writer.WriteElementString("td", Properties[key]);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }
        /// <summary>
        /// Builds the CONVERTED section. Text nodes are the only output besides the head meta
        /// dumps, and comments are skipped on purpose.
        /// </summary>
        private void Recurse(XmlWriter writer, HtmlNode argument)
        {
            switch (argument.NodeType)
            {
                case HtmlNodeType.Document:
                    RecurseChildren(writer, argument);
                    break;
                case HtmlNodeType.Element:
                    RecurseElement(writer, argument);
                    break;
                case HtmlNodeType.Text:
                    {
                        string innerText = argument.InnerText;
                        // Texts of 20 characters or fewer are dropped. Texts over 100 characters
                        // are cut to their first 100 plus " ...". For example, a 150-character
                        // paragraph shows as 100 characters and an ellipsis, and a 15-character
                        // label is not shown. The data-path attribute keeps the node's XPath so a
                        // block can be traced back to its source.
                        if (innerText != null && 20 < innerText.Length)
                        {
                            if (100 < innerText.Length)
                            {
                                innerText = innerText.Substring(0, 100) + " ...";
                            }
                            writer.WriteStartElement("div");
                            writer.WriteAttributeString("class", "TEXTBLOCK");
                            writer.WriteAttributeString("data-path", argument.XPath);
                            writer.WriteString(innerText);
                            writer.WriteEndElement();
                        }
                        break;
                    }
                case HtmlNodeType.Comment:
                    break;
                default:
                    Trace(true, "##### node-type " + argument.NodeType.ToString() + " not used " + argument.Name);
                    break;
            }
        }
        /// <summary>
        /// Adds every non-null attribute name to _attributenames and reads itemscope and itemtype
        /// into the returned MetaData.
        /// </summary>
        private MetaData ProcessAttributes(XmlWriter writer, HtmlNode argument)
        {
            MetaData result = new MetaData();
            foreach (HtmlAttribute attribute in argument.Attributes)
            {
                if (attribute.Name != null)
                {
                    _attributenames.Add(attribute.Name);
                    if (attribute.Name == "itemscope")
                    {
                        result.ItemScope = true;
                    }
                    else if (attribute.Name == "itemtype")
                    {
                        result.ItemType = attribute.Value;
                    }
                }
            }
            return result;
        }
        private void RecurseElement(XmlWriter writer, HtmlNode argument)
        {
            // Runs before the name switch, so elements dropped below, such as script or form,
            // still add their attribute names.
            MetaData metaData = ProcessAttributes(writer, argument);
            switch (argument.Name)
            {
                // Listed elements are skipped together with all their descendants, so their text
                // never reaches CONVERTED.
                case "img":
                    return;
                case "head":
                    ProcessHeadElement(writer, argument);
                    return;
                case "svg":
                case "script":
                case "input":
                case "button":
                case "noscript":
                case "nav":
                case "form":
                    return;
                case "a":
                    {
                        foreach (HtmlNode childNode in argument.ChildNodes)
                        {
                            Recurse(writer, childNode);
                        }
                        return;
                    }
            }
            foreach (HtmlNode childNode in argument.ChildNodes)
            {
                Recurse(writer, childNode);
            }
        }

        private class MetaData
        {
            public bool ItemScope;

            public string ItemType;
        }

        /// <summary>
        /// Looks only at direct meta children of head. Each one is shown as raw OuterHtml in a gray
        /// pre block. The key comes from property or name, and a later one of the two overwrites
        /// the earlier. Only title, og:url, og:type and description are collected. For example,
        /// &lt;meta property="og:type" content="article"&gt; stores og:type=article, while og:image
        /// is shown but not stored.
        /// </summary>
        private void ProcessHeadElement(XmlWriter writer, HtmlNode argument)
        {
            foreach (HtmlNode childNode in argument.ChildNodes)
            {
                if (childNode.Name != "meta")
                {
                    continue;
                }
                writer.WriteStartElement("pre");
                writer.WriteAttributeString("style", "color: gray");
                writer.WriteString(childNode.OuterHtml);
                writer.WriteEndElement();
                string value = null;
                string name = null;
                foreach (HtmlAttribute attribute in childNode.Attributes)
                {
                    switch (attribute.Name)
                    {
                        case "property":
                        case "name":
                            name = attribute.Value;
                            break;
                        case "content":
                            value = attribute.Value;
                            break;
                    }
                }
                // A meta tag without both a key and a content value is shown but adds no property.
                if (name != null && value != null)
                {
                    // The default case's continue moves on to the next child; the three listed
                    // names break out to the Collect call below.
                    switch (name)
                    {
                        default:
                            continue;
                        case "title":
                            Collect("title", value);
                            continue;
                        case "og:url":
                        case "og:type":
                        case "description":
                            break;
                    }
                    Collect(name, value);
                }
            }
        }

        private void RecurseChildren(XmlWriter writer, HtmlNode argument)
        {
            foreach (HtmlNode childNode in argument.ChildNodes)
            {
                Recurse(writer, childNode);
            }
        }
        /// <summary>
        /// Assigning through the indexer replaces any earlier value under the same name.
        /// </summary>
        private void Collect(string propname, string value)
        {
            Properties[propname] = value;
        }
    }
}
