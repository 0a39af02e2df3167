/*
 * Breaks a URI into a file name, a relative path and locality flags. Absolute quasadex URIs are
 * also split into discriminator, selector and query. Relative URIs count as local and lose a
 * working-directory prefix when they fall under it. Absolute URIs take their path from their
 * segments. Static helpers extract a host name per scheme and reduce repository URIs to a
 * canonical cube form.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DORLERIA.Exceptions;
using Common;

namespace DORLERIA.Converters
{
    /// <summary>
    /// Adapts QUASADEX standard URI's for use by a couple of different sub-systems.
    /// </summary>
    public class UriDiscriminator
    {
        public String FileName { get; }
        public Boolean IsLocal { get; }
        public Boolean InWorkingDirectory { get; }
        public String RelativePath { get; }
        public Uri URI { get; }
        public NameValueCollection QueryString { get; }
        public String Selector { get; }
        public String Discriminator { get; }

        public UriDiscriminator(Uri uri, String workingdirectory)
        {
            URI = uri;

            if (!uri.IsAbsoluteUri)
            {
                var fullname = uri.ToString();
                var absolute = fullname.StartsWith(@"/");

                IsLocal = true;

                // The prefix must end at a path boundary. With working directory "/ws",
                // "/ws/a.txt" becomes "a.txt", "/ws" becomes "", and "/wsx/a.txt" does not match
                // because the character after the prefix is not '/'.
                if (workingdirectory != null && absolute && fullname.StartsWith(workingdirectory)
                    && (fullname.Length == workingdirectory.Length || workingdirectory.EndsWith("/") || fullname[workingdirectory.Length] == '/'))
                {
                    fullname = fullname.Substring(workingdirectory.Length).TrimStart('/');
                    InWorkingDirectory = true;
                }
                else InWorkingDirectory = !absolute;

                // A relative name such as "docs/a.txt" counts as inside the working directory. An
                // absolute name outside it keeps its leading slash here.
                RelativePath = fullname;
                FileName = Path.GetFileName(fullname);
            }
            else
            {
                RelativePath = URI.Segments.ToPath();
                FileName = URI.Segments.Last();

                // Only quasadex URIs get Discriminator, Selector and QueryString; otherwise they stay
                // null.
                if (uri.Scheme == @"quasadex")
                    (Discriminator, Selector, QueryString) = ParseQuasadexUri(uri.ToString());
            }
        }

        /// <summary>
        /// The string may be relative or absolute. A malformed string makes the Uri constructor
        /// throw UriFormatException.
        /// </summary>
        public UriDiscriminator(String uri, String workingdirectory = null) : this(new Uri(uri, UriKind.RelativeOrAbsolute), workingdirectory) { }

        /// <summary>
        /// Splits "quasadex:disc:sel:ector?k=v" into ("disc", "sel:ector", {k=v}); colons after the
        /// second rejoin into the selector. With no query, an empty collection is returned.
        /// </summary>
        public static (String, String, NameValueCollection) ParseQuasadexUri(String argument)
        {
            argument = (argument ?? throw new ArgumentNullException("Kind"));

            // Only the first '?' splits, so any later '?' stays inside the query text.
            var nA = argument.Split(new Char[] { '?' }, 2);
            var queryS = nA.Length > 1 ? nA.Last().DecodeQueryString() : new NameValueCollection();

            argument = nA.First();

            nA = argument.Split(':');

            // The first colon-separated piece is the scheme, so it is skipped. A URI with no
            // second piece yields a null discriminator.
            var discriminator = nA.Skip(1).FirstOrDefault();
            var specifier = nA.Skip(2).ToSeparatorList(":");

            return (discriminator, specifier, queryS);
        }

        public static String GetHostName(String suri) => GetHostName(new Uri(suri));

        public static String GetHostName(Uri uri)
        {
            switch (uri.Scheme)
            {
                case "http":
                case "https":
                    return uri.Host;

                case "cube":
                case "crrp":
                case "cuty":
                    // The host is the text between the first ':' and the next ':' or '?'. For
                    // example, "cube:server1:7000" and "cube:server1?x=1" both give "server1".
                    return uri.ToString().Split(new Char[] { ':', '?' }).Skip(1).FirstOrDefault();

                default:
                    // Any other scheme has no extractable host, so null is returned.
                    return null;
            }
        }

        public static String GetCanonicalLocation(String suri)
        {
            var regex = new Regex(@"(?<scheme>\w+)\:(//)?(?<hostandport>(?<host>[\w\.]+)(\:\d+)?)\/?.*");
            var match = regex.Match(suri);

            if (!match.Success)
                throw new RepositoryUriException("E5255-12: repository URI was not accepted.");

            var scheme = match.Groups["scheme"].Value;
            var hostp = match.Groups["hostandport"].Value;
            var host = match.Groups["host"].Value;
            
            if (host!=hostp && host!="localhost")
                throw new RepositoryUriException("E5255-13: repository URI must not include port specification.");

            // The matched scheme is dropped, so any accepted input comes out in the cube form,
            // such as "cube:repo.net".
            return $"cube:{hostp}";
        }
    }
}
