using System.Collections.Specialized;
using System.IO;

namespace System.Web
{
    /// <summary>
    /// The definition of System.Web.HttpRequestBase, for cores which don't have web components:
    /// the request as the server has read it. The virtual members derive their values from the
    /// headers and server variables; a server request may answer them itself.
    /// </summary>
    public abstract class HttpRequestBase
    {
        public abstract string HttpMethod { get; }

        /// <summary>
        /// The unescaped path, without the query.
        /// </summary>
        public abstract string Path { get; }

        /// <summary>
        /// The target as sent in the request line, with the query.
        /// </summary>
        public abstract string RawUrl { get; }

        public abstract Uri Url { get; }

        public abstract NameValueCollection QueryString { get; }

        public abstract NameValueCollection Headers { get; }

        /// <summary>
        /// REMOTE_ADDR, REMOTE_PORT, LOCAL_ADDR, SERVER_PORT and an HTTP_... entry per header.
        /// </summary>
        public abstract NameValueCollection ServerVariables { get; }

        public abstract int ContentLength { get; }

        public virtual string ContentType
        {
            get => Headers["Content-Type"];
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// The request content.
        /// </summary>
        public abstract Stream InputStream { get; }

        public virtual Stream GetBufferedInputStream() => InputStream;

        /// <summary>
        /// Up to count bytes of the content; fewer at its end.
        /// </summary>
        public abstract byte[] BinaryRead(int count);

        public virtual string FilePath => Path;

        /// <summary>
        /// Every handler is mapped from the server root.
        /// </summary>
        public virtual string ApplicationPath => string.Empty;

        public virtual string UserAgent => Headers["User-Agent"];

        public virtual string[] AcceptTypes => Headers["Accept"]?.Split(',') ?? new string[0];

        public virtual string[] UserLanguages => Headers["Accept-Language"]?.Split(',') ?? new string[0];

        public virtual Uri UrlReferrer => Uri.TryCreate(Headers["Referer"], UriKind.Absolute, out Uri uri) ? uri : null;

        public virtual string UserHostAddress => ServerVariables["REMOTE_ADDR"];

        public virtual bool IsSecureConnection => Url.Scheme == Uri.UriSchemeHttps;

        /// <summary>
        /// Null: client certificates come with the TLS connection, not with the request.
        /// </summary>
        public virtual HttpClientCertificate ClientCertificate => null;

        /// <summary>
        /// The name=value pairs of the Cookie header.
        /// </summary>
        public virtual HttpCookieCollection Cookies
        {
            get
            {
                var cookies = new HttpCookieCollection();
                foreach (var pair in (Headers["Cookie"] ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
                {
                    var nv = pair.Trim().Split('=', 2);
                    cookies.Add(new HttpCookie(nv[0], nv.Length > 1 ? nv[1] : string.Empty));
                }
                return cookies;
            }
        }
    }
}
