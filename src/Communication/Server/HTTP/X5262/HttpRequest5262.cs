/*
 * Holds one parsed request on a connection. The constructor splits the target into a
 * percent-decoded path and a query collection, then picks the body stream from the headers.
 * Chunked transfer encoding decodes chunks from the connection stream, a positive Content-Length
 * reads that many bytes, and anything else gives an empty body. Url is rebuilt on every access
 * from the scheme, the Host header, the decoded path and the re-encoded query.
 */
using Common;
using System;
using System.Collections.Specialized;
using System.IO;
using System.Web;

namespace Communication.Server.HTTP.X5262
{
    // The incoming request
    internal class HttpRequest5262 : HttpRequestBase
    {
        private readonly int _contentlength;
        private Stream _body;

        internal HttpContext5262 C { get; }

        public override string HttpMethod { get; }
        public override string Path { get; }
        public override string RawUrl { get; }
        public override NameValueCollection QueryString { get; }
        public override NameValueCollection Headers { get; }
        public override NameValueCollection ServerVariables { get; }
        public override Uri Url => GetRequestUrl();
        public override int ContentLength => _contentlength;
        public override Stream InputStream => _body;
        public override string ContentType
        {
            get => Headers["Content-Type"];
            set => throw new NotSupportedException();
        }

        public HttpRequest5262(HttpContext5262 context, string method, string path, string version, NameValueCollection headers, NameValueCollection servervariables)
        {
            C = context;

            HttpMethod = method;
            Headers = headers;
            ServerVariables = servervariables;
            string te;

            (string rPath, NameValueCollection rQuery) = ParsePathAndQuery(path);
            Path = rPath;
            QueryString = rQuery;
            RawUrl = path;
            te = Headers["Transfer-Encoding"];
            if (te != null && te.Equals("chunked", StringComparison.InvariantCultureIgnoreCase))
            {
                // Chunked wins over Content-Length, and ContentLength then stays 0.
                _body = new ChunkedReadStream(C.IO);
            }
            else // regular content
            {
                string len = Headers["Content-Length"];
                // A missing, unparsable or non-positive length, such as "abc" or "0", gives an
                // empty read-only body.
                if (len != null && int.TryParse(len, out _contentlength) && 0 < _contentlength)
                {
                    _body = new ContentReadStream(C, _contentlength);
                }
                else
                {
                    _body = new MemoryStream(new byte[0], false);
                }
            }
            Assertion.Check(_body != null);
        }

        // INPUT CONTENT
        public override Stream GetBufferedInputStream()
        {
            return InputStream;
        }
        /// <summary>
        /// One Read may return fewer bytes than asked, so the array is trimmed to what was read and
        /// may be shorter than count.
        /// </summary>
        public override byte[] BinaryRead(int count)
        {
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

        private static (string Path, NameValueCollection Query) ParsePathAndQuery(string rawPath)
        {
            // Only the first '?' splits; the path is percent-decoded, and '+' becomes a space in
            // the query text before it is decoded, so "/a%20b?x=1+2" gives path "/a b" and query
            // text "x=1 2".
            int queryIndex = rawPath.IndexOf('?');
            string path;
            NameValueCollection query;
            if (queryIndex < 0)
            {
                path = Uri.UnescapeDataString(rawPath);
                query = new NameValueCollection();
            }
            else
            {
                path = Uri.UnescapeDataString(rawPath.Substring(0, queryIndex));
                query = UriConverter.DecodeQueryString(rawPath.Substring(queryIndex + 1).Replace('+', ' '));
            }
            return (path, query);
        }

        private Uri GetRequestUrl()
        {
            string scheme;
            // The forwarded scheme is used only when proxy headers are enabled; "https" gains a
            // colon to become "https:".
            if (C.S.Server.EnableProxyHeaders && !string.IsNullOrEmpty(scheme = Headers["x-forwarded-proto"]))
            {
                // use this scheme
                if (!scheme.EndsWith(":")) { scheme = scheme + ":"; }
            }
            else
            {
                // use https if content is in TLS, or http otherwise
                scheme = C.IsSecure ? "https:" : "http:";
            }
            // Built from the decoded path and the re-encoded query, so the result may differ in
            // form from RawUrl.
            string url = scheme + "//" + Headers["host"] + Path;
            if (0 < QueryString.Count)
            {
                url = url + "?" + UriConverter.EncodeQueryString(QueryString);
            }
            return new Uri(url);
        }
    }
}
