/*
 * Concrete HTML element types built on HtmlElement, grouped under abstract block, flow, inline and
 * metadata bases. Most classes only fix the tag name. Classes without an override take
 * HtmlElement's default, the class name with an "Element" suffix trimmed and lowercased, so Body
 * renders "body" and Table renders "table". The metadata base derives from CloakingHtmlElement,
 * which HtmlWriterBase uses to suppress the element and everything nested in it. The types that
 * add attributes override GetAttributes and append their pairs after the base id and class pairs.
 */
using Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Html.Elements
{
	public abstract class HtmlBlockElement : HtmlElement {
	}
	public abstract class HtmlFlowElement : HtmlBlockElement {
	}
	public abstract class HtmlInlineElement : HtmlElement {
	}
	/// <summary>
	/// Head, Title, Meta and Script inherit cloaking from here, so HtmlWriterBase writes neither
	/// these tags nor any of their content.
	/// </summary>
	public abstract class HtmlMetadataElement : CloakingHtmlElement {
	}
	
	public class HtmlDocumentRoot : HtmlElement {
		public override string TagName => "HTML";
	}	
	
	public class Head : HtmlMetadataElement {
	}	

	public class Title : HtmlMetadataElement {
	}	

	public class Meta : HtmlMetadataElement {
	}	
	
	public class Script : HtmlMetadataElement {
	}
	
	public class Body : HtmlBlockElement {
	}
	
	/// <summary>
	/// No override, so it renders with Section's "section" tag.
	/// </summary>
	public class IndentedSection : Section {
	}

	public class ClassTypeSection : Section
	{
		/// <summary>
		/// Accepts either a Type or any instance, and uses the simple type name as the CSS class;
		/// typeof(string) and "abc" both give class "String".
		/// </summary>
		public ClassTypeSection(object argument)
		{
			var t = (argument as Type) ?? argument.GetType();
				Class = t.Name;
		}
	}
	
	/// <summary>Produce a DecorationFactory element wrapping the inner body.</summary>
	public class DecorationBindingElement : HtmlElement
	{
		/// <summary>
		/// Chosen once in the constructor: "div" when wrapping a section, "span" otherwise.
		/// </summary>
		private readonly string _tagname;
		public readonly string TypeName;
		
		public override string TagName => _tagname;
		
		public DecorationBindingElement(string decoratortypename, bool assection)
		{
			_tagname = assection ? "div" : "span";
			Class = "DecorationManagerBinding";
			TypeName = decoratortypename;
		}
		
		/// <summary>
		/// The data-decoratortypename pair comes after id and class, so it follows them in the
		/// collected attribute dictionary.
		/// </summary>
		protected override System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> GetAttributes()
		{
			return base.GetAttributes().Concat(new[]{new KeyValuePair<string,string>("data-decoratortypename",TypeName)});
		}
	}

	/// <summary>
	/// HtmlElementFactory also maps HEADER tags here, so a parsed header is rendered as h1.
	/// </summary>
	public class Heading : HtmlFlowElement {
		public override string TagName => "h1";
	}
	public class Paragraph : HtmlFlowElement {
		public override string TagName => "p";
	}
	
	/// <summary>
	/// No override, so the tag name is derived from the class name as "table".
	/// </summary>
	public class Table : HtmlFlowElement {
	}
	public class Row : HtmlBlockElement {
		public override string TagName => "tr";
	}	
	public class Cell : HtmlBlockElement {
		public override string TagName => "td";
	}
	public class HeaderCell : Cell {
		public override string TagName => "th";
	}
	
	public class Preformatted : HtmlBlockElement {
		public override string TagName => "pre";
	}
	public class UnorderedList : HtmlFlowElement {
		public override string TagName => "ul";
	}
	public class ListItem : HtmlBlockElement {
		public override string TagName => "li";
	}

	public class Span : HtmlInlineElement {
		public override string TagName => "span";
	}
	public class Bold : HtmlInlineElement {
		public override string TagName => "b";
	}
	public class Image : HtmlInlineElement {
		public override string TagName => "img";
	}
	public class LineBreak : HtmlInlineElement {
		public override string TagName => "br";
	}
	
	public class Code : HtmlInlineElement {
		public override string TagName => "code";
	}
	public class Div : HtmlBlockElement {
		public override string TagName => "div";
	}
	
	public class Hyperlink : HtmlInlineElement {
		public override string TagName => "a";
		public string Location { get; set; }
		protected override System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> GetAttributes()
		{
			foreach(var a in base.GetAttributes()) yield return a;
			// Unlike the optional attributes in IFrame and Input, href is yielded even when
			// Location is null, leaving a null value in the collected attributes.
			yield return new KeyValuePair<string, string>("href", Location);
		}
	}
	
	/// <summary>
	/// Represents an HTML 'iframe'. Its content is given either inline or by a source URI.
	/// </summary>
	public class IFrame : HtmlBlockElement
	{
		public override string TagName
		{
			get {
				return "iframe";
			}
		}
		
		/// <summary>Contents of the IFrame component as a string that is written to the srcdoc attribute.
		/// No encoding is performed on this value and it should be appropriately validated.</summary>
		public string Content { get; set; }
		
		/// <summary>A URI that located the HTML source file for the frame.</summary>
		public string SourceURI { get; set; }

	    /// <summary>
	    /// Each of srcdoc and src is added only when set, so either, both or neither may appear
	    /// after id and class.
	    /// </summary>
	    protected override System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> GetAttributes()
		{
			foreach(var a in base.GetAttributes()) yield return a;
			
			if(Content != null) yield return new KeyValuePair<string, string>("srcdoc", Content);
			if(SourceURI != null) yield return new KeyValuePair<string, string>("src", SourceURI);
		}
	}

	/// <summary>Generic input element.</summary>
	public class Input : HtmlElement
	{
		public override string TagName => "input";
		public string Type { get; set; }
		public string Value { get; set;  }
		
	    /// <summary>
	    /// The type and value attributes are added only when non-null.
	    /// </summary>
	    protected override System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> GetAttributes()
		{
			foreach(var a in base.GetAttributes()) yield return a;
					
			if(Type != null) yield return new KeyValuePair<string, string>("type", Type);
			if(Value != null) yield return new KeyValuePair<string, string>("value", Value);
		}
	}
	
	
	/// <summary>
	/// Also the base of IndentedSection and ClassTypeSection, which inherit this tag.
	/// </summary>
	public class Section : HtmlFlowElement {
		public override string TagName => "section";
	}
}	
