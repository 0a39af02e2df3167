/*
 * Wraps another HtmlElement so that it renders with that element's tag name and attributes, plus a
 * "DataContext" class and data attributes that carry a context URI and an optional path. The
 * wrapped element's class is copied into this element's class once, at construction, so later
 * changes to the wrapped class do not show up.
 */
using System.Collections.Generic;
using System.Linq;

namespace Common.Html
{
    public class DataContextElement : HtmlElement
    {
        readonly HtmlElement _element;
        readonly string _dcuri;
        readonly string? _rpath;

        public override string TagName => _element.TagName;

        public DataContextElement(string uri, HtmlElement element)
        {
            this._element = element;
            this._dcuri = uri;
            // A null wrapped class joins as an empty string, so the result is "DataContext " with
            // a trailing space.
            base.Class = string.Join(" ", new string[] { "DataContext", this._element.Class });
        }

        public DataContextElement(HtmlElement element, string dcuri, string[] rpath)
        {
            _element = element ?? throw new System.ArgumentNullException(); 
            _dcuri = dcuri;
            // The path string comes from ToPath on the name array; a null array leaves _rpath
            // null, so no data-path attribute is written.
            _rpath = rpath?.ToPath();
            base.Class = string.Join(" ", new string[] { "DataContext", this._element.Class });
        }

        protected override IEnumerable<KeyValuePair<string, string>> GetAttributes()
        {
            foreach(var attr in base.GetAttributes())
            {
                yield return attr;
            }

            // The wrapped class attribute is skipped here because the base attributes already
            // carry a class value that contains it.
            foreach (var attr in _element.Attributes.Where(u => u.Key != "class"))
            {
                yield return attr;
            }

            // The first constructor never sets _rpath, so data-path only appears when the second
            // constructor gets a non-null rpath.
            if (null != _dcuri)
            {
                yield return new KeyValuePair<string, string>("data-context-uri", _dcuri);
            }

            if (null != _rpath)
            {
                yield return new KeyValuePair<string, string>("data-path", _rpath);
            }
        }
    }

}
