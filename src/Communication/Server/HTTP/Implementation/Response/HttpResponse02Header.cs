using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Web;
using Common;
using Communication.Server.HTTP.Abstract;

namespace Communication.Server.HTTP.Implementation.Response {
    /// <summary>
    /// handle response header
    /// </summary>
    public abstract class HttpResponse02Header : HttpResponse01State {

        /// <summary>
        /// server may force a content length
        /// </summary>
        protected long? ExplicitContentLength { get; private set; }

        /// <summary>
        /// collect headers for this response
        /// </summary>
        private readonly NameValueCollection _headers;

        /// <summary>
        /// response headers
        /// </summary>
        public sealed override NameValueCollection Headers => _headers; 

        /// <summary>
        /// create new instance
        /// </summary>
        public HttpResponse02Header() {
            // NameValueCollection keys ignore case, and Add keeps repeated values for one name.
            _headers = new NameValueCollection();
        }

        /// <summary>
        /// the redirection
        /// </summary>
        public override string RedirectLocation {
            get { return _headers["Location"]; }
            // The setter replaces any earlier Location value instead of appending a second one.
            set { _headers["Location"] = value; }
        }

        /// <summary>
        /// add new header
        /// </summary>
        /// <param name="name">header name</param>
        /// <param name="value">header content</param>
        public override void AddHeader(string name, string value) {
            lock (StateLock) {
                // Headers can only be added while the state allows header writing; once sending
                // has begun this throws.
                if (State is IAllowHeaderWriting) {
                    // Content-Length is never stored as a plain header; it is kept as a number and
                    // used when the header block is built.
                    if (name.ToLower() == "content-length") {
                        AddContentLengthHeader(value);
                    } else {
                        _headers.Add(name, value);
                    }
                } else {
                    throw new InvalidOperationException("E3153-01: HTTP response header cannot be added in state [" + State + "].");
                }
            }
        }

        /// <summary>
        /// prepare explicit content length
        /// </summary>
        /// <param name="value">content length</param>
        private void AddContentLengthHeader(string value) {
            // Any text long.TryParse accepts is stored, including negative numbers.
            if (long.TryParse(value, out var length)) {
                ExplicitContentLength = length;
            } else {
                throw new ArgumentException("E2269-04: HTTP response content-length malformed.");
            }
        }

    }

} // namespace Communication.Server.HTTP.Implementation.Response
