/*
 * Classifies a client from its User-Agent text. It takes either an HTTP request, which also
 * supplies a preferred language, or a raw string. The constructor parses the first product token
 * into name and version. The redirector and Mozilla checks compare that name exactly. The cookie
 * and mobile flags are computed lazily on first read.
 */
using System;
using System.Web;
using System.Linq;
using Common;

using Communication.Interfaces;

namespace Communication.Server.HTTP
{
    [ObjectFactory(999)]
    class HttpUserAgentQualifier : IUserAgentQualifier
    {
        string         _productname;
        string         _productversion;
        Lazy<bool>     _disablecookies;
        Lazy<bool>     _ismobile;
        string         _language;
        string         _useragent;

        const string MozillaProductName     = "Mozilla";
        const string WindowsRedirector      = "Microsoft-WebDAV-MiniRedir";
        const string OSXRedirector          = "WebDAVFS";
        const string LinuxRedirector        = "davfs2";

        public bool   DisableCookies  => _disablecookies.Value;
        /// <summary>
        /// Exact, case-sensitive comparison with the parsed product name, not a substring search of
        /// the whole agent string.
        /// </summary>
        public bool   IsMozilla       => _productname == MozillaProductName;
        public bool   IsMobile        => _ismobile.Value;
        public string Language        => _language;
        public bool   IsWindowsRedirector => _productname == WindowsRedirector;
        public bool   IsOSXRedirector => _productname == OSXRedirector;
        public bool   IsDAVFSRedirector => _productname == LinuxRedirector;
        public string OriginalString  => _useragent;
        public string Application     => _productname;
        public string Version         => _productversion;

        public HttpUserAgentQualifier( object argument )
        {
        string language;

            if(argument is HttpRequestBase prequest)
            {
                _useragent = prequest.UserAgent;

                language = SelectLanguage(prequest.UserLanguages);
            }
            else if(argument is String str)
            {
                _useragent = str;
                language   = null;
            }
            else throw new ArgumentException("E2196-19: user agent qualifier argument ["+ argument +"] was not supported.");

            ParseUserAgent(_useragent);

            _disablecookies  = new Lazy<bool>(AreCookiesDisabled);
            _ismobile        = new Lazy<bool>(DetectMobileClient);

            _language        = language;
        }

        public override string ToString() => GetType().Name + "("+ _productname +")";

        /// <summary>
        /// Splits at the first space only, then splits the first token on slashes. For "Mozilla/5.0
        /// (Windows NT 10.0)", the name is "Mozilla" and the version is "5.0". For "davfs2", the
        /// version is null. Null or blank input leaves both fields null.
        /// </summary>
        void ParseUserAgent( string argument )
        {
            argument = argument ?? String.Empty;

        var prod = argument.Split(new char[]{' '}, 2, StringSplitOptions.RemoveEmptyEntries);

            if(prod.Length == 0)
            {
                _productname     = null;
                _productversion  = null;
            }
            else
            {
            var prec            = prod[0].Split(new char[]{'/'});

                _productname    = prec.First();
                _productversion = prec.Skip(1).FirstOrDefault();
            }
        }

        /// <summary>
        /// Takes the first entry exactly as the request lists it, with no parsing of quality
        /// weights. A missing or empty list gives null.
        /// </summary>
        string SelectLanguage( string[] languages )
        {
            if(languages == null)
                return null;

            return languages.FirstOrDefault();
        }

        bool AreCookiesDisabled()
        {
            return false;
        }

        bool DetectMobileClient() => false;
    }
}
