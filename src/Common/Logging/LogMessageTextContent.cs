/*
 * Text log content, with the content type defaulting to text/plain; the serializer writes it as a
 * text element.
 */
using Common.Diagnostics;

namespace Common.Logging
{
    public class LogMessageTextContent : LogMessageContent
    {
        public string Text { get; private set; }
        public override object Content => this.Text;

        public LogMessageTextContent(string text, string contenttype = "text/plain")
            : base(contenttype)
        {
            this.Text = text;
        }
    }
}
