/*
 * Builds a DAV multistatus XML document from a change-set by walking it recursively, giving one
 * response per element that is user-visible and not an attribute. Convert starts each top-level
 * element at the base path set by WithBaseURI, which is empty unless set first. EmitResponse
 * writes that element's properties and then recurses into its children, appending each child's
 * name to the path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using Common;

using Communication.Server.DAV;

using DORLERIA.Changes;
using DORLERIA.Converters;

namespace DORLERIA.Web.DAV.Converters
{
    /// <summary>
    /// Converts a change-set read with its starting element included (IncludeSelf) into a DAV
    /// "multistatus" document: one "response" per element, the first element at the base path and
    /// the elements below it at the base path followed by their names.
    /// </summary>
    internal class AONDAVChangeSetConverter4329
    {
        private string[] _basepath = new string[0];

        public AONDAVChangeSetConverter4329 WithBaseURI(string[] path)
        {
            // A null path becomes an empty array, so ToRootedPath and Append always get an array
            // to work on.
            _basepath = path ?? new string[0];
            return this;
        }

        public DAVXmlDocument Convert(ChangeSet cs)
        {
            DAVXmlDocument result = new DAVXmlDocument();
            XmlElement         ms = result.Initialize("multistatus");

            foreach (Change ch in cs.Elements)
            {
                // Each top-level element gets the base path itself, not the base path plus its
                // name; names are appended only from the second level down.
                EmitResponse(result, ms, ch, _basepath);
            }

            return result;
        }

        private static void EmitResponse(DAVXmlDocument doc, XmlElement ms, Change ch, string[] path)
        {
            if (!ch.Kind.IsUserVisible() || ch.Kind == Template.attribute)
            {
                // Returning here also drops the element's whole subtree, because the recursion at
                // the end is never reached.
                return;
            }

            bool           collection = (ch.Kind == Template.root || ch.Kind == Template.directory);
            IStreamContent         sc = ch.Content as IStreamContent;
            XmlElement       response = doc.CreateDAVElement(ms, "response");

            // The href is the rooted path, the form the Win32 property cache keys its entries by.
            doc.CreateDAVElement(response, "href", path.ToRootedPath());

            XmlElement propstat = doc.CreateDAVElement(response, "propstat");
            XmlElement     prop = doc.CreateDAVElement(propstat, "prop");

            // At an empty base path the display name is the empty string.
            doc.CreateDAVElement(prop, "displayname", path.LastOrDefault() ?? string.Empty);
            doc.CreateDAVElement(prop, "resourcetype", null, e =>
            {
                if (collection)
                {
                    doc.CreateDAVElement(e, "collection");
                }
            });
            if (ch.Incarnation.HasValue)
            {
                doc.CreateDAVElement(prop, "creationdate", ch.Incarnation.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"));
            }
            if (ch.ChangeTime.HasValue)
            {
                // Both dates are converted to UTC first. The "r" format does not convert, so
                // without ToUniversalTime it would print local time labelled GMT.
                doc.CreateDAVElement(prop, "getlastmodified", ch.ChangeTime.Value.ToUniversalTime().ToString("r"));
            }
            if (!collection)
            {
                doc.CreateDAVElement(prop, "getcontenttype", ContentTypeConverter.GetContentType(ch.Name));
                // Length and etag are left out when the content is not IStreamContent or the value
                // is missing.
                if (sc?.FileSize != null)
                {
                    doc.CreateDAVElement(prop, "getcontentlength", sc.FileSize.Value.ToString());
                }
                if (sc?.OriginalDigest != null)
                {
                    doc.CreateDAVElement(prop, "getetag", sc.OriginalDigest.ToBase32());
                }
            }
            doc.CreateDAVElement(propstat, "status", "HTTP/1.1 200 OK");

            foreach (Change child in ch.Elements)
            {
                // Example: base path ["a"] with child "b" and grandchild "c" gives ["a","b"] and
                // then ["a","b","c"]. Append yields a new sequence, so the parent's path stays as
                // it was.
                EmitResponse(doc, ms, child, path.Append(child.Name).ToArray());
            }
        }
    }
}
