/*
 * Turns a parsed tag name and its XML attributes into a typed HtmlElement. A static table maps
 * upper-case tag names to element classes. Unknown tags fall back to GenericHtmlElement, and each
 * distinct unknown tag is logged once per process. HtmlRewriter calls CreateFromTag for every XML
 * element it rewrites.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Common.Html
{
	/// <summary>
	/// Convert an HTML tag and its attributes into a strongly typed element.
	/// </summary>
	public static class HtmlElementFactory
	{
		/// <summary>
		/// Filled only by the static constructor and only read afterwards; keys are upper case to
		/// match the ToUpper lookup.
		/// </summary>
		static readonly Dictionary<string,Type> _map = new Dictionary<string, Type>();
		/// <summary>
		/// Shared across threads, so access is guarded by a lock on this set.
		/// </summary>
		static readonly HashSet<string> _genericused = new HashSet<string>();
		
		static HtmlElementFactory()
		{
			_map.Add("A", typeof(Elements.Hyperlink));
			_map.Add("B", typeof(Elements.Bold));
			_map.Add("BODY", typeof(Elements.Body));
			_map.Add("BR", typeof(Elements.LineBreak));
			_map.Add("CODE", typeof(Elements.Code));
			_map.Add("DIV", typeof(Elements.Div));
			_map.Add("H1", typeof(Elements.Heading));
			_map.Add("HEAD", typeof(Elements.Head));
			// HEADER and H1 share the Heading type, so both render as "h1".
			_map.Add("HEADER", typeof(Elements.Heading));
			_map.Add("HTML", typeof(Elements.HtmlDocumentRoot));
			_map.Add("IMG", typeof(Elements.Image));
			_map.Add("LI", typeof(Elements.ListItem));
			_map.Add("META", typeof(Elements.Meta));
			_map.Add("P", typeof(Elements.Paragraph));
			_map.Add("PRE", typeof(Elements.Preformatted));
			_map.Add("SCRIPT", typeof(Elements.Script));
			_map.Add("SECTION", typeof(Elements.Section));
			_map.Add("SPAN", typeof(Elements.Span));
			_map.Add("TABLE", typeof(Elements.Table));
			_map.Add("TD", typeof(Elements.Cell));
			_map.Add("TH", typeof(Elements.HeaderCell));
			_map.Add("TITLE", typeof(Elements.Title));
			_map.Add("TR", typeof(Elements.Row));
			_map.Add("UL", typeof(Elements.UnorderedList));
		}
		
		/// <summary>
		/// Create a strongly typed HTML element from an HTML tag and an xml attribute collection.
		/// The results of this function must not be modified by the caller.
		/// </summary>
		public static HtmlElement CreateFromTag(string tag, XmlAttributeCollection attributes)
		{
			HtmlElement result;
			Type t;
			// The lookup is case-insensitive through ToUpper, so "div", "Div" and "DIV" all give
			// Div.
			if (_map.TryGetValue(tag.ToUpper(), out t))
			{
				result = (HtmlElement)Activator.CreateInstance(t);
			}
			else
			{
				ReportGenericElement(tag);
				// The generic element keeps the attribute collection itself, so GetAttributes
				// reports every original attribute, class included.
				result = new GenericHtmlElement(tag, attributes);
			}
			if (attributes != null)
			{
				// class goes to the Class property; a missing class attribute sets Class to null.
				result.Class = attributes["class"]?.Value;
				var add = new Dictionary<string,string>();
				if (attributes != null) foreach (XmlAttribute ia in attributes)
					{
						// Every other attribute lands in the dictionary by local name, so prefixed
						// attributes with the same local name collapse to the last one seen.
						if (ia.LocalName != "class") add[ia.LocalName] = ia.Value;
					}
				result.AdditionalAttributes = add;
			}
			return result;
		}
		
		private static void ReportGenericElement(string tag)
		{
			lock(_genericused)
			{
				// Add returns false for a tag already seen, so the warning appears once per tag
				// string. The set is case-sensitive, so "Foo" and "foo" are each logged.
				if(_genericused.Add(tag)) Log.Forward("W2331-01: HTML was using generic for {0} element.",tag.Quote(QuoteFormat.SingleQuoteEscapeDuplicate));
			}
		}
		
	}

}
