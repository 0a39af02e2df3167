/*
 * Holds one link taken from an HTML element: its tag, parsed URI and optional replacement text,
 * with WasModified true once TranslatedURI is set.
 */
using System;

namespace Presentation.PHTML
{

    public class LinkInfo
    {
        public string HtmlTag { get; }
        public bool IsRelative { get { return !URI.IsAbsoluteUri;} }
        public Uri URI { get; }
        public string TranslatedURI { get; internal set;}
        public bool WasModified { get { return TranslatedURI != null; } }

        internal LinkInfo(string tag, Uri uri)
        {
            HtmlTag = tag;
            URI = uri;
        }
    }
}
