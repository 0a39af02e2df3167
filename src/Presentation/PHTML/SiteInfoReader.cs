/*
 * Downloads a page over HTTP and builds a SiteInfo from the meta tags in its head. Every meta
 * element directly under head adds its HTML-decoded content to a collection. The key is its
 * property attribute, or its name attribute when property is absent. The collection is then mapped
 * to fields, with Open Graph keys preferred and plain title and description as fallbacks. The
 * certificate callback accepts a server only when it reports no SSL policy errors.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

using Common;

using HtmlAgilityPack;

namespace Presentation.PHTML
{ 
    public static class SiteInfoReader
    {
        /// <summary>
        /// Always false, so the Trace call inside GetSiteInfo logs nothing.
        /// </summary>
        private   static   bool         Verbose { get { return false; } }
        private   static   void         Trace(bool condition, string message, params object[] data)
        {
            if (condition)
                Common.Log.CreateDebug().WithHeader("[{0,-30}] {1}", "SiteInfoReader", message).WithData(data).Submit();
        }
        private   static   void       Warning(bool condition, string message, params object[] data)
        {
            if (condition)
                Common.Log.CreateWarning().WithHeader("[{0,-30}] {1}", "SiteInfoReader", message).WithData(data).Submit();
        }

        public static async Task<SiteInfo> GetSiteInfo(Uri uri)
        {
            NameValueCollection info = new NameValueCollection();
            using (HttpClientHandler handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = ValidateServerCertificate
            })
            {
                using (HttpClient client = new HttpClient(handler))
                {
                    // GetStreamAsync throws on a non-success status, so no partial SiteInfo is
                    // returned in that case.
                    using (Stream stream = await client.GetStreamAsync(uri))
                    {
                        HtmlDocument document = new HtmlDocument();
                        document.Load(stream, true);
                        foreach (HtmlNode node in document.DocumentNode.DescendantsAndSelf())
                        {
                            if (!(node.Name == "meta"))
                            {
                                continue;
                            }
                            HtmlNode parent = node.ParentNode;
                            // Meta elements outside head, or nested deeper inside it, are ignored.
                            if (parent == null || parent.Name != "head")
                            {
                                continue;
                            }
                            // Property wins over name when an element has both.
                            HtmlAttribute nameAttribute = node.Attributes["property"] ?? node.Attributes["name"];
                            HtmlAttribute contentAttribute = node.Attributes["content"];
                            string name = nameAttribute?.Value;
                            if (name != null)
                            {
                                string content = contentAttribute?.Value;
                                if (content != null)
                                {
                                    // Content is HTML-decoded so entities such as &amp; reach the
                                    // fields as plain characters.
                                    content = System.Net.WebUtility.HtmlDecode(content);
                                    Trace(Verbose, "M4559-14: " + name.PadRight(20) + " = " + content);
                                    // Setting through the indexer replaces the value, so the last
                                    // meta with a given key wins.
                                    info[name] = content;
                                }
                            }
                        }
                    }
                }
            }
            // Audio, video and Elements are not set here.
            return new SiteInfo
            {
                Properties = info,
                title = GetPropertyValue(info, "og:title", "title"),
                type = GetPropertyValue(info, "og:type"),
                url = GetPropertyValue(info, "og:url"),
                image = GetPropertyValue(info, "og:image"),
                description = GetPropertyValue(info, "og:description", "description"),
                site_name = GetPropertyValue(info, "og:site_name"),
                locale = GetPropertyValue(info, "og:locale")
            };
        }
        private static bool ValidateServerCertificate(HttpRequestMessage message, System.Security.Cryptography.X509Certificates.X509Certificate2 certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            // Accepts the certificate only when no policy error is reported, so any chain or name
            // mismatch fails the request.
            return System.Net.Security.SslPolicyErrors.None == errors;
        }
        /// <summary>
        /// Returns the first non-null value in the order the names are given. For example, with
        /// only title="Home" present, ("og:title", "title") gives "Home"; with neither present, the
        /// result is null.
        /// </summary>
        private static string GetPropertyValue(NameValueCollection p, params string[] names)
        {
            string result = null;
            foreach (string name in names)
            {
                string text = p[name];
                if (text != null)
                {
                    result = text;
                    break;
                }
            }
            return result;
        }
    }
}
