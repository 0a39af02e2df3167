/*
 * Renders an HTML index page for one collection from the first level of a change-set, and writes
 * it to the destination as UTF-8. Convert builds the whole page in a StringBuilder. AppendRow
 * writes one table row, and ToHref builds an absolute, escaped link that ends in a slash for
 * collections. Deeper elements of the change-set are not listed.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

using Common;

using DORLERIA.Changes;

namespace DORLERIA.Web.DAV.Converters
{
    /// <summary>
    /// Writes the HTML listing of a collection: the style sheet and logo the DAV binding serves
    /// from the built-in resources (default.css, logo-small.svg), a link to the parent, and one
    /// row per directory or file of the change-set's first level, directories first.
    /// </summary>
    internal class AONDAVDirectoryListingConverter
    {
        public void Convert(string[] path, ChangeSet cs, Stream destination)
        {
            // A null path stands for the root, whose title is "Index of " followed by the rooted
            // empty path.
            path = path ?? new string[0];
            string title = "Index of " + path.ToRootedPath();
            var       sb = new StringBuilder();

            sb.Append("<!DOCTYPE html>\n<html>\n<head>\n<meta charset=\"utf-8\" />\n");
            sb.Append("<title>").Append(WebUtility.HtmlEncode(title)).Append("</title>\n");
            sb.Append("<link rel=\"stylesheet\" type=\"text/css\" href=\"/default.css\" />\n");
            sb.Append("</head>\n<body>\n");
            sb.Append("<div class=\"header\"><img src=\"/logo-small.svg\" alt=\"DORLERIA\" /> ");
            sb.Append("<h1>").Append(WebUtility.HtmlEncode(title)).Append("</h1></div>\n");
            sb.Append("<table class=\"listing\">\n<tr><th>Name</th><th>Size</th><th>Modified</th></tr>\n");

            // The parent row appears only below the root. At ["a","b"] it links to "/a/", and at
            // ["a"] to "/".
            if (path.Length != 0)
            {
                AppendRow(sb, ToHref(path.Take(path.Length - 1), true), "..", true, null, null);
            }

            // Elements of any other kind are skipped. Sorting on "is file" puts false, meaning
            // collections, first, and names sort ordinally, so "B" comes before "a".
            var elements = cs.Elements
                .Where(e => e.Kind == Template.root || e.Kind == Template.directory || e.Kind == Template.file)
                .OrderBy(e => e.Kind == Template.file)
                .ThenBy(e => e.Name, StringComparer.Ordinal);

            foreach (Change ch in elements)
            {
                // Root elements are shown as collections too.
                bool collection = (ch.Kind != Template.file);
                AppendRow(sb, ToHref(path.Append(ch.Name), collection), ch.Name, collection,
                    (ch.Content as IStreamContent)?.FileSize, ch.ChangeTime);
            }

            sb.Append("</table>\n</body>\n</html>\n");

            byte[] bytes = Encoding.UTF8.GetBytes(sb.ToString());
            // The page is written in one call; the destination is neither flushed nor closed here.
            destination.Write(bytes, 0, bytes.Length);
        }

        private static void AppendRow(StringBuilder sb, string href, string name, bool collection, long? size, DateTime? modified)
        {
            sb.Append("<tr class=\"").Append(collection ? "directory" : "file").Append("\">");
            // The link is escaped twice: each segment by Uri.EscapeDataString in ToHref, then
            // HTML-encoded for the attribute. For example, "a b&c" becomes "a%20b%26c".
            sb.Append("<td><a href=\"").Append(WebUtility.HtmlEncode(href)).Append("\">");
            sb.Append(WebUtility.HtmlEncode(name + (collection ? "/" : string.Empty))).Append("</a></td>");
            // Cells stay empty when size or change time is unknown; times are shown in UTC.
            sb.Append("<td>").Append(size?.ToString() ?? string.Empty).Append("</td>");
            sb.Append("<td>").Append(modified?.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") ?? string.Empty).Append("</td>");
            sb.Append("</tr>\n");
        }

        private static string ToHref(System.Collections.Generic.IEnumerable<string> path, bool collection)
        {
            string href = "/" + string.Join("/", path.Select(Uri.EscapeDataString));
            // The root link stays "/" rather than "//". A collection "/a" becomes "/a/", and file
            // links get no slash.
            return (collection && href.Length > 1) ? href + "/" : href;
        }
    }
}
