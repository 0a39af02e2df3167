/*
 * Collects the status, headers and body for one request and writes them to the connection stream.
 * With BufferOutput on, the default, all writes go to a memory buffer, and OnHandlerCompleted
 * sends the header with Content-Length followed by the buffer. With BufferOutput off, the first
 * access to OutputStream sends the header with chunked Transfer-Encoding. Later writes then go
 * through a chunk-encoding stream, which is ended with an empty chunk at completion. Headers are
 * written once, and later header changes are not sent.
 */
using Common;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;

namespace Communication.Server.HTTP.X5262
{
    // The outgoing response to compile 
    internal class HttpResponse5262 : HttpResponseBase
    {
        // { code, reason-phrase }
        private static readonly Dictionary<int, string> ReasonPhrases = new Dictionary<int, string>
        {
            // Success
            { 200, "OK" },
            { 201, "Created" },
            { 204, "No Content" },
            { 207, "Multi-Status" },

            // Redirection
            { 301, "Moved Permanently" },
            { 302, "Found" },

            // Client Errors
            { 400, "Bad Request" },
            { 401, "Unauthorized" },
            { 403, "Forbidden" },
            { 404, "Not Found" },
            { 409, "Conflict" },
            { 412, "Precondition Failed" },

            // Server Errors
            { 500, "Internal Server Error" }
        };

        private int _statuscode;
        private string _contenttype;
        /// <summary>
        /// Set once the header bytes are on the stream; EnsureHeadersWritten then does nothing.
        /// </summary>
        private bool _headerswritten;

        private readonly HttpRequest5262 _request;

        // outgoing data can go a memory buffer or to a chunked content encoding stream
        private ChunkedWriteStream _chunked;
        /// <summary>
        /// Buffered body, created on the first buffered write and disposed in OnHandlerCompleted.
        /// </summary>
        private MemoryStream _body;
        /// <summary>
        /// Reason parsed from a Status string; when null, the table above or "Unknown" is used.
        /// </summary>
        private string _reasontext;

        public override int StatusCode
        {
            get => _statuscode;
            set => _statuscode = value;
        }
        public override string Status
        {
            get => GetStatusString();
            set => SetStatusString(value);
        }
        public override string ContentType
        {
            get => _contenttype;
            set => _contenttype = value;
        }
        public override Stream OutputStream { get => GetOutputStream(); }
        public override NameValueCollection Headers { get; }

        public override bool HeadersWritten => _headerswritten;
        public override bool BufferOutput { get; set; }

        internal HttpContext5262 C => _request.C;

        public override string RedirectLocation { get; set; }
        public override string StatusDescription { get; set; }

        public HttpResponse5262(HttpRequest5262 request)
        {
            _request = request;

            _statuscode = 200;
            Headers = new NameValueCollection();
            BufferOutput = true;
        }

        // write a string at output
        public override void Write(string s)
        {
            WriteCommon(Encoding.UTF8.GetBytes(s));
        }

        // OUTPUT HEADER
        public override void AddHeader(string name, string value)
        {
            // Replaces an earlier value with the same name rather than adding another.
            Headers[name] = value;
        }

        internal async Task OnHandlerCompleted()
        {
            // A buffered body, or none at all, goes out with the header here; a chunked body
            // already sent its header, so only a zero-length chunk is emitted to end it.
            if (_body != null)
            {
                // buffered, serve as-is
                EnsureHeadersWritten();
            }
            else if (_chunked != null)
            {
                await _chunked.EmitChunk(new byte[0], 0, 0);
            }
            else
            {
                EnsureHeadersWritten();
            }
            _body?.Dispose();
            _body = null;

            _chunked?.Dispose();
            _chunked = null;
        }
        public override void BinaryWrite(byte[] arg)
        {
            // Goes through OutputStream, so BufferOutput decides between the buffer and chunks.
            OutputStream.Write(arg);
        }


        // Private methods
        private Stream GetOutputStream()
        {
            // This stream writes to either a buffer or a chunked content-encoding stream.
            Stream stream;
            if (BufferOutput)
            {
                // Buffered writes collect in _body until completion, so the whole body is held in
                // memory.
                stream = _body ?? (_body = new MemoryStream());
            }
            else
            {
                // The header must precede the first chunk, so it is sent here with chunked
                // encoding.
                EnsureHeadersWritten();
                stream = _chunked ?? (_chunked = new ChunkedWriteStream(this));
            }
            // A new wrapper is made on every access, all over the same buffer or chunk stream.
            return new ContentWriteStream(stream);
        }
        private void WriteCommon(byte[] bytes)
        {
            if (BufferOutput)
            {
                _body = (_body ?? (_body = new MemoryStream()));
                _body.Write(bytes);
            }
            else
            {
                // Unbuffered text goes through OutputStream, which sends the header on first use.
                OutputStream.Write(bytes);
            }
        }
        private void EnsureHeadersWritten()
        {
            MemoryStream headerStream = null;

            if (_headerswritten)
            {
                return;
            }
            try
            {
                // The ContentType property overrides a Content-Type set through AddHeader.
                if (_contenttype != null)
                {
                    // if overriden, write ContentType to headers
                    Headers["Content-Type"] = _contenttype;
                }
                if (BufferOutput)
                {
                    // Length is taken when the header is sent: 12 buffered bytes give
                    // "Content-Length: 12", and no body gives "0".
                    Headers["Content-Length"] = _body?.Length.ToString() ?? "0";
                }
                else
                {
                    Headers["Transfer-Encoding"] = "chunked";
                }

                // headers go out directly, content goes through content stream as written
                headerStream = EmitHeaders(GenerateStatusLine(), Headers);
                C.Trace(C.ShowIO || C.ShowHeaders, LogSeverity.network, "M5262-09: HTTP <==== response " + StatusCode.ToString() + " header:", Headers.ToDebugString(), HexDump.Convert(headerStream));
                headerStream.Position = 0;
                headerStream.CopyTo(_request.C.IO);

                // Set before the body copy, so a failure while copying does not resend the header.
                _headerswritten = true;
                if (_body != null)
                {
                    // IO buffered, content goes out at once
                    _body.Position = 0;
                    C.Trace(C.ShowIO, LogSeverity.network, "M5262-13: HTTP <---- response data " + _body.Length.ToString() + " bytes (buffered):", HexDump.Convert(_body));
                    // Rewound again because the trace's dump may have moved the position.
                    _body.Position = 0;
                    _body.CopyTo(_request.C.IO);
                }
            }
            finally
            {
                headerStream?.Dispose();
            }
        }

        // create a stream that emits headers
        public static MemoryStream EmitHeaders(string statusline, NameValueCollection headers)
        {
            // The status line already ends in CRLF; each header adds its own, and a final CRLF
            // ends the block. Non-ASCII characters become '?'.
            MemoryStream stream = new MemoryStream();
            stream.Write(Encoding.ASCII.GetBytes(statusline));
            foreach (string key in headers.AllKeys)
            {
                string value = headers[key] ?? string.Empty;
                string line = key + ": " + value + "\r\n";
                byte[] bl = Encoding.ASCII.GetBytes(line);
                stream.Write(bl, 0, bl.Length);
            }
            stream.Write(Encoding.ASCII.GetBytes("\r\n"), 0, 2);
            stream.Position = 0;
            return stream;
        }


        // Status and reason
        private void SetStatusString(string value)
        {
            // Example: "404 Not Found" gives 404 and reason "Not Found"; "101" alone does not
            // match, since whitespace must follow the code, so nothing changes.
            Match m = Regex.Match(value, @"(?<code>\d{3})(\s+(?<reason>.*)?)");
            if (m.Success)
            {
                _statuscode = int.Parse(m.Groups["code"].Value);
                _reasontext = m.Groups["reason"].Success ? m.Groups["reason"].Value : null;
            }
        }

        private string GenerateStatusLine()
        {
            return "HTTP/1.1 " + GetStatusString() + "\r\n";
        }

        private string GetReasonString()
        {
            // A parsed reason wins; otherwise 404 gives "Not Found" from the table, and an
            // unlisted code such as 418 gives "Unknown".
            return _reasontext ??
                 (ReasonPhrases.TryGetValue(_statuscode, out string def) ? def : "Unknown");
        }

        private string GetStatusString()
        {
            return _statuscode.ToString("D3") + " " + GetReasonString();
        }
    }
}
