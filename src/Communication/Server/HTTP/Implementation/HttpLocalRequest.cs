/*
 * Builds one HTTP request from its parsed request line, header lines and body bytes, and exposes
 * it through the HttpRequestBase surface. The reader side calls ProcessQuery with the request
 * line, ProcessHeaderLine for each header line, ProcessContent as body bytes arrive and
 * SetRequestReaderCompleted when input ends. Header parsing fills the headers, cookies, query
 * parameters and CGI-style server variables as it goes, so those collections reflect only the
 * lines already processed. The body sits in one MemoryStream guarded by _lockobj. ReadContent
 * hands the buffered bytes to the caller and blocks on _contentsignal until more bytes arrive,
 * input completes or a timeout fires.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Common;
using Communication.Exceptions;
using Communication.Interfaces;
using Communication.Server.HTTP.Abstract;
using Communication.Server.HTTP.Implementation.Context;

namespace Communication.Server.HTTP.Implementation
{
    // None of the members of this class are thread safe,
    // all must be accessed by the same thread.
    public class HttpLocalRequest : HttpRequestBase, IDisposable
    {
        private readonly HttpContext010State _context;
        private readonly NameValueCollection _headers;
        private readonly NameValueCollection _queryparams;
        private readonly NameValueCollection _servervariables;
        private readonly HttpCookieCollection _cookies;
        private readonly Stopwatch _duration;
        private string _contentType;
        private int _contentLength;
        private Stream _content;
        /// <summary>
        /// Offset of the next unread byte in _content. ReadContent resets both this and the buffer
        /// to zero once every buffered byte has been read, so this offset is either below
        /// _content.Length or both are zero.
        /// </summary>
        private long _readposition;
        private string _method;
        private string _rawUrl;
        private string _filepath;
        private string _querystring;
        private string _useragent;
        /// <summary>
        /// Set once the reader has delivered all input. It lets ReadContent return a short count
        /// instead of waiting again.
        /// </summary>
        private bool _readercompleted;
        private string _forwardedfor;
        private string _host;
        /// <summary>
        /// Guards _content, _readposition and _readercompleted between the code that feeds body
        /// bytes and the code that reads them.
        /// </summary>
        private readonly object _lockobj = new object();
        /// <summary>
        /// Set whenever new body bytes or the end of input arrive. ReadContent resets it under the
        /// lock and rechecks before waiting.
        /// </summary>
        private readonly ManualResetEvent _contentsignal = new ManualResetEvent(false);
        /// <summary>
        /// Matches the request line: "GET /a?b=1 HTTP/1.1" gives method GET, URL "/a?b=1" and
        /// version "HTTP/1.1". The method must be uppercase letters and the URL must contain no
        /// whitespace.
        /// </summary>
        private static readonly Regex _parseQuery = new Regex("^([A-Z]+) ([^\\s]+) (HTTP.*)");
        /// <summary>
        /// Header name of letters, digits, underscore or hyphen, then a colon with optional spaces;
        /// the value is everything after the colon.
        /// </summary>
        private static readonly Regex _parseHeader = new Regex("^([A-Za-z0-9_\\-]+)\\s*\\:\\s*(.*)$");
        private static readonly Regex _parsecookie = new Regex("^([A-Za-z0-9_\\-]+)\\=(.*)$");
        /// <summary>
        /// Buffered body size in bytes above which ProcessContent calls TriggerHiWater on the
        /// context.
        /// </summary>
        public const long ContentBufferLimit = 65536;
        /// <summary>
        /// Seconds ReadContent waits for the signal before throwing HttpServerTimeoutException.
        /// </summary>
        public const double ContentReceiveTimeout = 30;
        private string[] _accept = new string[0];
        private readonly Lazy<IUserAgentQualifier> _uac;

        internal int LocalRequestID { get; }
        public override string[] AcceptTypes => _accept;
        public override string ApplicationPath => string.Empty;
        public override HttpClientCertificate ClientCertificate => null;
        public override int ContentLength => _contentLength;
        public override string ContentType => _contentType;
        public override string HttpMethod => _method;
        public override string RawUrl => _rawUrl;
        public override NameValueCollection Headers => _headers;
        public override string FilePath => _filepath;
        public override HttpCookieCollection Cookies => _cookies;
        public override NameValueCollection QueryString => _queryparams;
        public override string Path => _filepath;
        public override NameValueCollection ServerVariables => _servervariables;
        /// <summary>
        /// Reflects only the server's EnableProxyHeaders setting and nothing about the connected
        /// peer.
        /// </summary>
        public bool IsFromTrustedProxy => Context.S.Server.EnableProxyHeaders;
        public override bool IsSecureConnection => Context.IsSecure;

        public override Stream InputStream => GetReadStream();


        public override Uri UrlReferrer
        {
            get
            {
                // TryCreate leaves uri null when the referer header is absent or is not an
                // absolute URI.
                Uri.TryCreate(_headers["referer"], UriKind.Absolute, out Uri uri);
                return uri;
            }
        }

        public override Uri Url => GetRequestURL();
        public override string UserAgent => _useragent;

        public override string[] UserLanguages => new string[0];

        /// <summary>
        /// Takes the socket peer address, which ignores x-forwarded-for even when REMOTE_ADDR in
        /// ServerVariables was replaced by it.
        /// </summary>
        public override string UserHostAddress => (Context.Client.Client.RemoteEndPoint as IPEndPoint)?.Address?.ToString();
        public bool HasClientCertificate => _context.ClientCertificate != null;
        public X509Certificate2 Certificate => _context.ClientCertificate;
        public int BytesReceived { get; private set; }
        /// <summary>
        /// Created on first access, and null if creation failed.
        /// </summary>
        public IUserAgentQualifier UAQ => _uac.Value;

        internal bool IsChunked { get; private set; }
        internal bool HasResponseContent => HttpMethod != "HEAD";
        internal HttpContextLocal Context => _context;
        internal bool CloseRequested { get; private set; }
        internal Stopwatch Duration => _duration;

        internal HttpLocalRequest(HttpContext010State context)
        {
            _context = context ?? throw new ArgumentNullException();
            _headers = new NameValueCollection();
            _cookies = new HttpCookieCollection();
            _queryparams = new NameValueCollection();
            _servervariables = new NameValueCollection();
            // The stopwatch starts here, so Duration covers the request from construction onward.
            _duration = new Stopwatch();
            _duration.Start();
            LocalRequestID = context.GetNextRequestID();
            _uac = new Lazy<IUserAgentQualifier>(CreateUserAgentQualifier);
            // Socket endpoint variables are added before any header line, so an x-forwarded-for
            // header can later overwrite REMOTE_ADDR.
            PopulateServerVariablesFromContext();
        }

        protected bool ShowWarnings => false;

        private void Warning(bool condition, string message, params object[] data)
        {
            var warn = Common.Log.CreateWarning();
            warn.WithHeader(message);
            warn.WithData(data).Submit();
        }

        public override Stream GetBufferedInputStream()
        {
            return GetReadStream();
        }

        public override byte[] BinaryRead(int count)
        {
            // A single Read may return fewer than count bytes, and the result is then cut to the
            // bytes actually read: count 10 with 4 bytes read returns a 4-byte array. Each access
            // to InputStream creates a new read stream.
            byte[] buffer = new byte[count];
            int bytesRead = InputStream.Read(buffer, 0, count);
            if (bytesRead < count)
            {
                byte[] result = new byte[bytesRead];
                Array.Copy(buffer, 0, result, 0, bytesRead);
                return result;
            }

            return buffer;
        }

        private void PopulateServerVariablesFromContext()
        {
            // Null-conditional, so a context without a client leaves the endpoint variables unset.
            var socket = Context.Client?.Client;
            if (socket != null)
            {
                if (socket.LocalEndPoint is IPEndPoint localEndPoint)
                {
                    _servervariables.Add("SERVER_PORT", localEndPoint.Port.ToString());
                    _servervariables.Add("LOCAL_ADDR", localEndPoint.Address.ToString());
                }

                if (socket.RemoteEndPoint is IPEndPoint remoteEndPoint)
                {
                    _servervariables.Add("REMOTE_ADDR", remoteEndPoint.Address.ToString());
                    _servervariables.Add("REMOTE_PORT", remoteEndPoint.Port.ToString());
                }
            }
        }

        internal void ProcessQuery(string query)
        {
            // A line that does not match throws HttpHeaderFormatException after logging, which
            // rejects the whole request.
            Match match = _parseQuery.Match(query);
            if (!match.Success)
            {
                Warning(ShowWarnings, "E2632-13: HTTP server request query malformed:");
                throw new HttpHeaderFormatException("E2632-13: HTTP query header malformed.");
            }

            _method = match.Groups[1].Value;
            _rawUrl = match.Groups[2].Value;
            SetHeaderVersion(match.Groups[3].Value);
            // The URL is split at the first '?' only: "/a%20b?x=1&y=2" gives file path "/a b" and
            // query text "x=1&y=2". FilePath and Path hold the unescaped form, while RawUrl keeps
            // the original text.
            string[] parts = _rawUrl.Split(new char[1] { '?' }, 2);
            _filepath = Uri.UnescapeDataString(parts[0]);
            if (parts.Length > 1) ParseQueryString(parts.Skip(1).ToSeparatorList(""));
        }

        internal void ProcessHeaderLine(string header)
        {
            Match match = _parseHeader.Match(header);
            if (match.Success)
            {
                // Names are lowercased so the checks below match regardless of case. Repeated
                // headers are appended by NameValueCollection.Add, while the single-value fields
                // below keep the last value seen.
                string headerName = match.Groups[1].Value.ToLower();
                string headerValue = match.Groups[2].Value.Trim();
                _headers.Add(headerName, headerValue);
                if (headerName == "content-length")
                {
                    SetContentLength(headerValue);
                }
                else if (headerName == "content-type")
                {
                    _contentType = headerValue.Trim();
                }
                else if (headerName == "cookie")
                {
                    ProcessCookie(headerValue);
                }
                else if (headerName == "user-agent")
                {
                    _useragent = headerValue;
                }
                else if (headerName == "transfer-encoding")
                {
                    // Any value other than exactly "chunked", ignoring case, clears the flag, so
                    // "gzip, chunked" leaves it false.
                    IsChunked = string.Compare(headerValue, "chunked", ignoreCase: true) == 0;
                }
                else if (headerName == "connection")
                {
                    ProcessConnectionHeader(headerValue);
                }
                else if (headerName == "accept")
                {
                    ProcessAcceptHeader(headerValue);
                }
                else if (headerName == "host")
                {
                    _host = headerValue;
                }
                else if (headerName == "x-forwarded-for")
                {
                    _forwardedfor = headerValue;
                    // The forwarded value replaces REMOTE_ADDR only when proxy headers are
                    // enabled, and it is taken whole, commas included.
                    if (IsFromTrustedProxy && !string.IsNullOrEmpty(_forwardedfor))
                    {
                        _servervariables["REMOTE_ADDR"] = _forwardedfor;
                    }
                }

                // Each accepted header is also published CGI-style, so "user-agent" becomes
                // HTTP_USER_AGENT.
                string name = ("http_" + headerName.Replace('-', '_')).ToUpper();
                _servervariables.Add(name, headerValue);
            }
            else
            {
                // Unmatched lines are logged and skipped instead of failing the request.
                Warning(ShowWarnings, "W3152-07: HTTP request header was not accepted:", header);
            }
        }

        internal void SetRequestReaderCompleted()
        {
            lock (_lockobj)
            {
                _readercompleted = true;
                _contentsignal.Set();
            }
        }

        internal void BeforeProcessing()
        {
        }

        internal void ProcessContent(byte[] buffer, int offset, int length)
        {
            lock (_lockobj)
            {
                // Bytes are appended at the end no matter how far the reader has got; the read
                // position is tracked separately in _readposition.
                EstablishContentBuffer();
                _content.Position = _content.Length;
                _content.Write(buffer, offset, length);
                _contentsignal.Set();
                // Checked after every append. The buffer shrinks only when ReadContent drains it
                // completely.
                if (_content.Length > ContentBufferLimit)
                    _context.TriggerHiWater();
            }
        }
        internal int ReadContent(byte[] buffer, int offset, int count)
        {
            int remaining = count;
            int state = 1;               // 0 - Return, 1 - Attempt, 2 - Wait
            // A zero count, or a request with no body buffer yet, returns 0 at once. The buffer
            // exists only after ProcessContent or InputStream has been used.
            if ( count == 0 )
            {
                Warning(ShowWarnings, "W2352-14: HTTP zero buffer supplied.");
                return 0;
            }
            if ( _content == null )
            {
                Warning(ShowWarnings,"W2454-14: HTTP missing content buffer.");
                return 0;
            }
            for (; state > 0; )
            {
                if (1 == state)        // ReadContent / Attempt
                {
                    lock(_lockobj)     // -------------- I have Content Buffer Lock
                    {
                        int chunk;
                        // Because the buffer is reset whenever it is fully read, a nonzero Length
                        // means unread bytes exist, and Read returns only what lies past
                        // _readposition. Example: Length 50, position 20, count 100 gives chunk
                        // 50; Read returns 30, the buffer is reset, and 70 bytes remain to fill.
                        chunk = (int)_content.Length;
                        chunk = chunk < remaining ? chunk : remaining;
                        if (chunk > 0)
                        {
                            _content.Position = _readposition;
                            chunk = _content.Read(buffer, offset, chunk);
                            _readposition = _content.Position;
                            if (_readposition == _content.Length)
                            {
                                // Emptying the buffer once the reader has caught up keeps it from
                                // growing to hold the whole body.
                                _content.SetLength(0L);
                                _readposition = 0L;
                            }

                            remaining -= chunk;
                            offset += chunk;
                            if (remaining == 0)
                                state = 0;
                        }
                        else if (_readercompleted)
                            state = 0;
                        else
                            state = 2;
                    }
                }
                else if ( 2 == state )
                {
                    lock(_lockobj)
                    {
                        // Resetting under the lock and then rechecking means bytes or completion
                        // that arrived since the last attempt are not lost when the signal is
                        // cleared.
                        _contentsignal.Reset();
                        if (_content.Length > _readposition || _readercompleted)
                            state = 1;
                    }
                    if (1 == state)
                        continue;

                    var wait = new Stopwatch();
                    wait.Start();
                    _context.ContinueReading();
                    // 30s timeout happens when requests stall.
                    if ( ! _contentsignal.WaitOne(TimeSpan.FromSeconds(ContentReceiveTimeout)))
                        throw new HttpServerTimeoutException("E2442-06: HTTP timeout waiting for content.");
                    wait.Stop();
                    // Waits longer than two seconds that still succeed are logged as warnings, and
                    // the loop then retries the read.
                    if ( wait.Elapsed.TotalSeconds > 2 )
                        Common.Log.Warning("W2443-06: HTTP waited {0:0.000}s for content.",wait.Elapsed.TotalSeconds);
                    state = 1;
                }
            }
            // Fewer than count bytes come back only after the reader has completed, and 0 means
            // the body is exhausted.
            return count - remaining;
        }

        private void SetHeaderVersion(string value)
        {
            _servervariables.Add("HTTP_VERSION", value);
            // "HTTP/1.1" stores HTTP_VERSION "HTTP/1.1" and SERVER_PROTOCOL "1.1". A version that
            // is not digit.digit sets only HTTP_VERSION.
            Match match = new Regex("HTTP/(\\d\\.\\d)").Match(value);
            if (match.Success)
            {
                _servervariables.Add("SERVER_PROTOCOL", match.Groups[1].Value);
            }
        }

        private IUserAgentQualifier CreateUserAgentQualifier()
        {
            try
            {
                // Failures are logged and leave UAQ null, so callers must handle null.
                return Common.ObjectFactory.CreateInstance<IUserAgentQualifier>(this);
            }
            catch ( Exception ex )
            {
                this.Warning(true,"W2907-12: HTTP request UAC failed creation, ignored:",ex);
                return null;
            }
        }

        private void ParseQueryString(string argument)
        {
            _querystring = argument;
            // "a=1&b=x+y%21&c" gives a "1", b "x y!" and c "". Each '+' becomes a space before
            // unescaping, so "%2B" still yields '+'. Keys are not unescaped, and values are
            // trimmed.
            string[] pairs = _querystring.Split('&');
            foreach (string pair in pairs)
            {
                string[] keyValue = pair.Split(new char[1] { '=' }, 2);
                if (keyValue.Length != 0)
                {
                    string s = ((keyValue.Length > 1) ? keyValue[1] : string.Empty);
                    _queryparams.Add(keyValue[0], Uri.UnescapeDataString(s.Replace('+', ' ')).Trim());
                }
            }
        }

        private void ProcessCookie(string value)
        {
            // "a=1; b=2" adds cookies a and b. Parts whose name has characters other than letters,
            // digits, underscore or hyphen are dropped without notice.
            string[] parts = value.Split(new char[1] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                string pair = part.Trim();
                Match match = _parsecookie.Match(pair);
                if (match.Success)
                {
                    _cookies.Add(new HttpCookie(match.Groups[1].Value, match.Groups[2].Value));
                }
            }
        }

        private void SetContentLength(string value)
        {
            // A non-numeric or out-of-range length throws, so one bad header fails the whole
            // request.
            if (!int.TryParse(value, out _contentLength))
            {
                throw new Exception("header 'content-length' invalid");
            }
        }

        private void ProcessConnectionHeader(string value)
        {
            // Only a value that is exactly "close" after trimming and lowercasing requests
            // closure, so "keep-alive, close" does not.
            value = value.Trim().ToLower();
            if (value == "close")
            {
                CloseRequested = true;
            }
        }

        private void ProcessAcceptHeader(string value) => _accept = value.Split(',');

        private void EstablishContentBuffer()
        {
            // The lock is re-entrant, so calling this under _lockobj from ProcessContent or
            // GetReadStream does not deadlock.
            lock (_lockobj)
            {
                if (_content == null)
                {
                    _content = new MemoryStream();
                    _readposition = (_content.Position = 0L);
                }
            }
        }

        private Stream GetReadStream()
        {
            lock (_lockobj)
            {
                EstablishContentBuffer();
                // Each call returns a new stream object over the same shared buffer and read
                // position.
                return new HttpRequestReadStream(this);
            }
        }

        private Uri GetRequestURL()
        {
            string scheme;
            if (Context.S.Server.EnableProxyHeaders && !string.IsNullOrEmpty(_headers["x-forwarded-proto"]))
            {
                scheme = _headers["x-forwarded-proto"];
                if (!scheme.EndsWith(":"))
                {
                    scheme += ":";
                }
            }
            else
            {
                scheme = (Context.IsSecure ? "https:" : "http:");
            }

            string uriString = scheme + "//" + _host + Path;
            if (_querystring != null)
            {
                uriString = uriString + "?" + _querystring;
            }

            // new Uri throws UriFormatException when the assembled text is not a valid URI.
            return new Uri(uriString);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool p)
        {
            // After disposal _content is null, so ReadContent returns 0.
            _contentsignal.Dispose();
            if (_content != null)
            {
                _content.Dispose();
                _content = null;
            }
        }
    }
}
