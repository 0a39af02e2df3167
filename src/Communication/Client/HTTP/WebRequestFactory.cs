using Common;
using Communication.Client.DNS;
using Communication.Diagnostics;
using System;
using System.Net;
using System.Net.Security;

namespace Communication.Client.HTTP
{
    /// <summary>
    /// Builds HTTP requests whose host may be rewritten to an address by the hosts file emulator,
    /// while the Host header keeps the name the caller asked for.
    /// </summary>
    public static class WebRequestFactory
    {
        private static bool _wasreportednotranslate;

        private static bool DisableHostFileEmulator
        {
            get
            {
                return ClassTrace.IsTraceEnabled(typeof(DisableHostFileEmulatorTraceFlag));
            }
        }

        private static bool IsTranslateURISupported
        {
            get
            {
                // Translation is skipped on Unix, and also whenever the emulator-disable trace
                // flag is set.
                return !OperatingSystemDetector.IsUnix && !DisableHostFileEmulator;
            }
        }

        public static HttpWebRequest CreateHttpRequest(String url, Object origin)
        {
            return CreateHttpRequest(new Uri(url), origin);
        }

        public static HttpWebRequest CreateHttpRequest(Uri uri, Object origin)
        {
            String hostname;
            HttpWebRequest request;

            // A set disable flag makes every request fail here, before any translation or request
            // object is created.
            if(ClassTrace.IsTraceEnabled(typeof(WebRequestFactoryDisableFlag)))
            {
                Log.Warning("{0}", "W2632-08: WEB request factory disabled, request for " + uri?.ToString().Quote() + " fails.");
                throw new NotSupportedException("E2631-13: WEB request factory disabled.");
            }
            // Captured before translation, so it still holds the original name and port, e.g.
            // "example.org:443", after the URI host becomes an address.
            hostname = uri.Host + ":" + uri.Port;
            if(IsTranslateURISupported)
            {
                uri = HostsFileEmulator.TranslateURIHostName(uri);
            }
            else
            {
                if(!_wasreportednotranslate)
                {
                    _wasreportednotranslate = true;
                }
            }
            // From here on, uri may carry an IP address instead of the name.
            request = (HttpWebRequest)WebRequest.Create(uri);
            // Work-around to mimick Host header when querying by an IP address
            request.Host = hostname;
            if(DnsManager.UseDefaultResolver)
            {
                // The callback is attached only while the platform resolver is used; with a
                // standalone resolver active, the request keeps the default validation.
                request.ServerCertificateValidationCallback = CheckCertificate;
            }

            // trace and report
            if(ClassTrace.IsTraceEnabled(typeof(WebRequestFactory)))
            {
                // Origin is only reduced to a display name when tracing is on, so untraced
                // requests pay nothing for it.
                origin = ValidateOrigin(origin);
                Log.Create(LogSeverity.highlight).
                    WithHeader("M2491-01: <===== {0,-30} ===== {1} ({2})", origin, uri, hostname).
                    Submit();
            }
            return request;
        }

        /// <summary>
        /// Turns a Type into its name and any other object into its runtime type name, so a string
        /// origin is logged as "String"; null becomes "(not set)".
        /// </summary>
        private static Object ValidateOrigin(Object origin)
        {
            Type origintype;
            
            // each call needs to be annotated with the origin by its type or object reference
            // NOTE we are tracing the origin, thus throwing doesn't help - this is a developer error (development time trace)
            // an object is a default setting, a string may be used to outline a unique request inside the origin
            if((origintype = origin as Type) != null)
            {
                origin = origintype.Name;
            }
            else if(origin != null)
            {
                origin = origin.GetType().Name;
            }
            else
            {
                origin = "(not set)";
            }
            return origin;
        }

        /// <summary>
        /// Callback method to check if the server is valid.
        /// </summary>
        private static bool CheckCertificate(Object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate,
            System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors errors) 
        {
            // Certificate validation for non-DNS HTTP requests
            if(errors != SslPolicyErrors.None)
            {
                Log.CreateRestraint().
                    WithHeader("W5250-18: certificate check was not performed.");
                // Any SSL policy error, including a name mismatch, rejects the connection.
                return false; // this will cause an HttpRequestException - this is outbound (request for managed content)
            }
            return true;
        }
    }
}
