using System.Collections.Generic;
using System.Xml;

namespace Common.Html
{
	/// <summary>
	/// An element that, when encountered, discards it's subelements.
	/// </summary>
	public abstract class CloakingHtmlElement : HtmlElement
	{
	}

	/// <summary>A virtual element renders no tag and is passed to managers so they can use their own attributes, etc.</summary>
	public class VirtualElement : HtmlElement
	{
	}

	/// <summary>
	/// A placeholder element for tags that have no specific element type. It keeps
	/// the tag name and the original attributes.
	/// </summary>
	public class GenericHtmlElement : HtmlElement
	{
		/// <summary>
		/// The tag is kept as given, so its case is written unchanged.
		/// </summary>
		private string _tag;
		private XmlAttributeCollection _acol;
		
		public override string TagName
		{
			get { return _tag; }
		}
		
		public GenericHtmlElement(string tag, XmlAttributeCollection acol=null)
		{
			_tag = tag;
			_acol = acol;
		}
		
		/// <summary>
		/// Yields the original attributes including "class"; the factory's AdditionalAttributes
		/// then repeat them, with the same keys overriding.
		/// </summary>
		protected override IEnumerable<KeyValuePair<string, string>> GetAttributes()
		{
			if(_acol != null)
				foreach(XmlAttribute ia in _acol)
					yield return new KeyValuePair<string, string>(ia.LocalName,ia.Value);
		}
	}
	
	public class Document : HtmlElement
	{
		public override string TagName {
			get {
				return "html";
			}
		}
	}
}
