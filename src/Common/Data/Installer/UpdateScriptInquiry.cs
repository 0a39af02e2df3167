/*
 * Looks up upgrade SQL in a template's XML documents, where an element matches when its Name,
 * PreviousVersion and NewVersion attributes equal the given values; all matches are joined into
 * one script.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Common.Data.Installer
{
    internal static class UpdateScriptInquiry
    {
        public static string TryGetUpdateScript(SqlSchemaTemplate template, string name, string currentversion, string upgradeversion)
        {
            // The path is evaluated against each document's root element, so only direct children
            // of the root are searched; each value passes through Quote before it is spliced in.
            string xpath = "*[@Name=" + name.Quote() + " and @PreviousVersion=" + currentversion.Quote() + " and @NewVersion=" + upgradeversion.Quote() + "]";

            // ToList fixes the results, so the Any check and the join do not run the query again;
            // matches keep document order, then element order within each document.
            IEnumerable<string> sqlelements = template.Documents
                    .Select(d => d.DocumentElement)
                    .SelectMany(r => r.SelectNodes(xpath).OfType<XmlElement>())
                    .Select(e => e.InnerText)
                    .ToList();

            // When no document has a matching element, the result is null, which the installer
            // treats as an incompatible table.
            if (!sqlelements.Any())
                return null;

            return sqlelements.ToSeparatorList("\n-- element separator\n");
        }
    }
}
