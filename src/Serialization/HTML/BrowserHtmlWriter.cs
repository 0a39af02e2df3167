/*
 * Writes HTML elements through an indented XmlWriter. It counts open elements so the base writer
 * learns when the outermost element closes.
 */
using System.IO;
using System.Xml;
using Common.Html;

namespace Serialization.HTML
{
    internal class BrowserHtmlWriter : HtmlWriterBase, IBrowserHtmlWriter
    {
        private readonly XmlWriter _writer;

        private int _depth;

        public BrowserHtmlWriter(Stream output)
        {
            _writer = XmlWriter.Create(output, new XmlWriterSettings {Indent = true});

            _depth = 0;
        }

        protected override void EmitBeginElement(HtmlElement element)
        {
            _writer.WriteStartElement(element.TagName);

            foreach (var pair in element.Attributes)
            {
                // A null attribute value is written as an empty string instead of being skipped.
                _writer.WriteAttributeString(pair.Key, pair.Value ?? string.Empty);
            }

            _depth++;
        }

        protected override bool EmitEndElement(HtmlElement element)
        {
            _writer.WriteEndElement();

            // Returns true only when this end tag closes the first element opened, bringing the
            // depth back to zero.
            return --_depth == 0;
        }

        protected override void EmitFlush()
        {
            _writer.Flush();
        }

        protected override void EmitText(string text)
        {
            _writer.WriteString(text);
        }

        protected override void EmitRaw(string text)
        {
            _writer.WriteRaw(text);
        }
    }
}
