/*
 * Extension helpers for URIs: building host URIs with an optional port, path and query;
 * substituting the host by IP or name; encoding and decoding query strings; URL-safe Base64; and
 * joining paths. The rewriting methods return new strings or Uri objects rather than altering
 * their input.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Common
{
    public static class UriConverter
    {
        public static string ConstructHostUri(
            this Uri url, IEnumerable<string> path = null,
            IDictionary<string, string> qs = null)
        {
            string result, port = string.Empty;
            path = path ?? new string[] { };
            switch (url.Scheme)
            {
                case "https":
                    if (url.Port != 443)
                    {
                        port = ":" + url.Port;
                    }
                    break;
                case "http":
                    if (url.Port != 80)
                    {
                        port = ":" + url.Port;
                    }
                    break;
                default:
                    throw new NotSupportedException(
                        "url protocol " + url.Scheme.Quote() + " is not supported.");
            }
            result = url.Scheme + "://" + url.Host + port + "/" + path.ToPath();
            // An empty dictionary adds no '?'.
            if ((null != qs) && qs.Any())
            {
                result += "?" + qs.EncodeQueryString();
            }
            return (result);
        }

        /// <summary>
        /// IPv6 addresses are bracketed so the port separator stays unambiguous, e.g. ::1 with port
        /// 8080 becomes [::1]:8080; a default port is left implicit.
        /// </summary>
        public static Uri TranslateUriHost(this Uri url, IPAddress ip)
        {
            string host = ip.ToString();
            if (ip.AddressFamily == AddressFamily.InterNetworkV6)
            {
                host = "[" + host + "]";
            }
            if (!url.IsDefaultPort)
            {
                host += ":" + url.Port;
            }
            return (new Uri(url.Scheme + "://" + host + url.PathAndQuery));
        }

        public static Uri TranslateUriHost(this Uri url, string hostname)
        {
            // A hostname that already contains ':' is taken as carrying its own port and is used
            // as given.
            if (!url.IsDefaultPort && !hostname.Contains(':'))
            {
                hostname = hostname + ":" + url.Port;
            }
            return (new Uri(url.Scheme + "://" + hostname + url.PathAndQuery));
        }

        /// <summary>
        /// Drops user info, query and fragment, and unescapes the path for display.
        /// </summary>
        public static string GetDisplayUrl(this Uri url)
        {
            return (url.GetComponents(UriComponents.Scheme | UriComponents.Host | UriComponents.Port | UriComponents.Path, UriFormat.Unescaped));
        }

        public static string? GetDisplayUrl(string? url)
        {
            // Null stays null; a string that is not an absolute URI yields the E4878-07 marker
            // text instead of throwing.
            return (url == null ? null : Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) ? GetDisplayUrl(uri) : ("(E4878-07: Bad URL)"));
        }

        public static string EncodeQueryString(this NameValueCollection qs)
        {
            // Null keys are skipped, and a null value encodes as an empty string.
            return (qs.AllKeys.Where(k => k != null).Select(k => (Uri.EscapeDataString(k!) + "=" + Uri.EscapeDataString(qs[k] ?? string.Empty))).ToSeparatorList("&")!);
        }

        public static string EncodeQueryString(this IEnumerable<KeyValuePair<string, string>> qs)
        {
            return (qs.Select((e) => (
                Uri.EscapeDataString(e.Key) + '=' + Uri.EscapeDataString(e.Value))).
                ToSeparatorList("&")!);
        }

        /// <summary>
        /// Keeps only 'name=value' pairs with a non-empty unescaped name, so a bare 'flag' without
        /// '=' is dropped. Values are unescaped and then trimmed: "?a=1&amp;b&amp;c=x%20" gives a=1
        /// and c=x.
        /// </summary>
        public static NameValueCollection DecodeQueryString(this string argument)
        {
            NameValueCollection nvc = new NameValueCollection();
            if (!string.IsNullOrWhiteSpace(argument))
            {
                argument = argument.TrimStart('?');
                foreach (string param in argument.Split('&'))
                {
                    // Because only the first '=' splits, "k=a=b" keeps "a=b" as the value.
                    string[] parts = param.Split('=', 2);  // Split into two pieces at most
                    string name = parts.First();
                    name = Uri.UnescapeDataString(name);
                    if (2 <= parts.Length && 0 < name.Length)
                    {
                        string value = 1 < parts.Length ? parts[1] : string.Empty;
                        value = Uri.UnescapeDataString(value).Trim();
                        nvc.Add(name, value);
                    }
                }
            }
            return (nvc);
        }

        /// <summary>
        /// Uses the value's ToString, so an enum argument contributes its member name.
        /// </summary>
        public static Uri AddQueryParameter<T>(this Uri url, T name, string value)
            where T : struct, IConvertible
        {
            return (url.AddQueryParameter(name.ToString()!, value));
        }

        public static Uri AddQueryParameter(this Uri url, string name, string value)
        {
            // Appends '&' when the URI already has a query, otherwise '?'; a null value encodes as
            // empty.
            return (new Uri(
                url.ToString() + (string.IsNullOrEmpty(url.Query) ? "?" : "&")
                + Uri.EscapeDataString(name) + "=" + Uri.EscapeDataString(value ?? string.Empty)));
        }

        public static Uri AddQueryParameters(this Uri uri, NameValueCollection c)
        {
            // Adds one parameter per key, re-parsing into a new Uri each time; a key with several
            // values receives them as the collection's comma-joined string.
            foreach (string key in c.Keys)
            {
                uri = uri.AddQueryParameter(key, c[key]!);
            }
            return (uri);
        }

        /// <summary>
        /// URL-safe Base64: '+' and '/' become '-' and '_', and '=' padding is dropped. Four bytes
        /// encode to 8 characters, or 6 after trimming "==".
        /// </summary>
        public static string Base64Encode(byte[] argument)
        {
            return (Convert.ToBase64String(argument).Replace("+", "-").
                Replace("/", "_").TrimEnd('='));
        }

        public static byte[] Base64Decode(string argument)
        {
            string base64 = argument.Replace("-", "+").Replace("_", "/");
            // Restores padding from the length: remainder 2 needs "==", 3 needs "=", and 0 needs
            // none, so the 6-character example gets "==" back.
            switch (base64.Length % 4)
            {
                case 2:
                    base64 += "==";
                    break;
                case 3:
                    base64 = base64 + '=';
                    break;
            }
            return (Convert.FromBase64String(base64));
        }

        public static string Combine(this string baseURI, string relativepath)
        {
            return (Combine(baseURI, (new[] { relativepath }).OfType<string>()));
        }

        public static string Combine(string absolute, IEnumerable<string> relativepath)
        {
            absolute = absolute ?? throw (new ArgumentNullException(nameof(absolute)));
            string combinedpath;
            // Remembers a leading '/' so it can be restored if joining the parts loses it;
            // trailing slashes and backslashes on the base are trimmed before joining.
            string root = absolute.StartsWith("/") ? "/" : "";
            absolute = absolute.TrimEnd(new[] { '/', '\\' });
            combinedpath = (new[] { absolute }).Concat(relativepath ?? new string[] { }).ToPath();
            if (!combinedpath.StartsWith("/"))
            {
                combinedpath = root + combinedpath;
            }
            return (combinedpath);
        }

        public static bool AreHostNamesEqual(string urlfrom, string urlto)
        {
            // Throws UriFormatException for relative or malformed input. Only the hosts are
            // compared, so scheme and port differences are ignored.
            Uri urlfromvalid = new Uri(urlfrom);
            Uri urltovalid = new Uri(urlto);
            return (urlfromvalid.Host == urltovalid.Host);
        }
    }
}
