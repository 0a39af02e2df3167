using System.Collections.Specialized;
using System.IO;

namespace System.Web
{
    /// <summary>
    /// The definition of System.Web.HttpResponseBase, for cores which don't have web components:
    /// the response a handler writes, as the server sends it.
    /// </summary>
    public abstract class HttpResponseBase
    {
        public abstract int StatusCode { get; set; }

        /// <summary>
        /// Code and reason phrase, as in "404 Not Found".
        /// </summary>
        public abstract string Status { get; set; }

        public abstract string StatusDescription { get; set; }

        public abstract string ContentType { get; set; }

        public abstract NameValueCollection Headers { get; }

        public abstract bool HeadersWritten { get; }

        public abstract string RedirectLocation { get; set; }

        /// <summary>
        /// When set, the content is held back until the handler has finished.
        /// </summary>
        public abstract bool BufferOutput { get; set; }

        /// <summary>
        /// Another name of BufferOutput.
        /// </summary>
        public virtual bool Buffer
        {
            get => BufferOutput;
            set => BufferOutput = value;
        }

        public abstract Stream OutputStream { get; }

        public abstract void AddHeader(string name, string value);

        public abstract void Write(string s);

        public abstract void BinaryWrite(byte[] buffer);

        /// <summary>
        /// Answers 302 with the location; the handler goes on after the call.
        /// </summary>
        public virtual void Redirect(string url)
        {
            StatusCode = 302;
            RedirectLocation = url;
        }

        public virtual void SetCookie(HttpCookie cookie) => AddHeader("Set-Cookie", cookie.Name + "=" + cookie.Value);
    }
}
