/*
 * Carries a page summary as public fields such as title, type, url and description, plus a raw
 * name/value collection and an element list.
 */
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Presentation.PHTML
{
    public class SiteInfo
    {
        public string title;

        public string type;

        public string image;

        public string url;

        public string description;

        public string audio;

        public string locale;

        public string video;

        public string site_name;

        public NameValueCollection Properties;

        public List<object> Elements;
    }
}
