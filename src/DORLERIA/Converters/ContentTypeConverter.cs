/*
 * Maps file extensions to MIME types through a static dictionary that holds a built-in table.
 * RegisterMapping can add entries or overwrite them at run time. Both writes and lookups lock the
 * dictionary, so registration may run alongside lookups. Keys are lowercased on both sides, so
 * matching ignores case.
 */
using Common;
using Common.Stateful;
using System;
using System.Collections.Generic;
using System.IO;

namespace DORLERIA.Converters
{
    /// <summary>
    /// Converts file name extensions to MIME content types based on a builtin mapping
    /// table, or a table provided by the DORLERIA system administrator.
    /// </summary>
    public class ContentTypeConverter
    {
        static readonly Dictionary<String, String> _map;

        static ContentTypeConverter()
        {
            _map = new Dictionary<String, String>();

            RegisterMapping(@".txt", @"text/plain");
            RegisterMapping(@".html", @"text/html");
            RegisterMapping(@".xml", @"application/xml");
            RegisterMapping(@".png", @"image/png");
            RegisterMapping(@".jpg", @"image/jpg");
            RegisterMapping(@".jpeg", @"image/jpeg");
            RegisterMapping(@".svg", @"image/svg+xml");
            RegisterMapping(@".pdf", @"application/pdf");
        }

        #region Configure the content type converter new mappings
        public static void RegisterMapping(String extension, String mimetype)
        {
            // Lowercasing here pairs with the lowercased lookup, so registering ".PNG" still
            // serves "photo.png".
            extension = extension.ToLower();
            lock (_map) _map[extension] = mimetype;
        }
        #endregion

        #region Encode/decode methods
        public static String GetContentType(String filename)
        {
            String ctype;

            // A null or empty name yields null. An unknown extension also yields null, because
            // TryGetValue clears ctype. A name with no extension looks up "", which is
            // unregistered by default.
            if (!String.IsNullOrEmpty(filename))
            {
                // For example, "Report.PDF" gives ".pdf", which maps to "application/pdf".
                var extension = Path.GetExtension(filename).ToLower();
                lock (_map) _map.TryGetValue(extension, out ctype);
            }
            else ctype = null;

            return ctype;
        }
        #endregion
    }
}
