using System;
using System.Collections.Generic;
using System.Linq;
using Common;

namespace Common.Html
{
	/// <summary>
	/// HTML content is represented in memory as a heirarchial object model of various elements.
	/// Each element can be serialized to a stream of HTML by an <see cref="IHtmlWriter"/>
	/// implementation. This class is used to describe a type of element. The base class has
	/// functionality useful with all kinds of elements.
	/// </summary>
	public abstract class HtmlElement
	{
		/// <summary>
		/// Attributes to be written for an element. The base implementation writes ID and CLASS.
		/// </summary>
		protected virtual IEnumerable<KeyValuePair<string,string>> GetAttributes()
		{
			if(!string.IsNullOrWhiteSpace(this.ID)) yield return new KeyValuePair<string, string>("id",ID);
			if(!string.IsNullOrWhiteSpace(this.Class)) yield return new KeyValuePair<string, string>("class",Class);
		}
		
		/// <summary>
		/// Built on first read of Attributes and never rebuilt, so later changes to ID, Class or
		/// AdditionalAttributes are not reflected once Attributes has been enumerated.
		/// </summary>
		readonly Lazy<Dictionary<string,string>> _attributes;
		
		/// <summary>
		/// Derived from the type name, e.g. "TableElement" becomes "table" and "Table" also becomes
		/// "table".
		/// </summary>
		public virtual string TagName => this.GetType().Name.TrimSuffix("Element").ToLower();

		/// <summary>Unique identitifier for an element, if one is desired.</summary>
		public string ID { get; set; }

		/// <summary>A CSS class or one or more space seperated class names.</summary>
		public virtual string Class { get; set; }

		/// <summary>The logical collection of attributes for an element. Use this getter readonly.</summary>
		public IEnumerable<KeyValuePair<string,string>> Attributes
		{
			get { return _attributes.Value; }
		}

		/// <summary>
		/// Additional attributes for an element, which may be <code>null</code> if no additional attributes
		/// are required. <see cref="Attributes"/>
		/// </summary>
		public IEnumerable<KeyValuePair<string,string>> AdditionalAttributes { get; set; }

		/// <summary>Color attribute.</summary>
		public object Color { get; set; }

		/// <summary>
		/// Forward construction to the Attribute collection, making Attributes a readonly property based on GetAttributes.
		/// </summary>
		public HtmlElement()
		{
			// The delegate is only called on first access, so virtual GetAttributes overrides see
			// fully constructed subclass state.
			_attributes = new Lazy<Dictionary<string, string>>(this.CollectAttributes);
		}

		/// <summary>
		/// Append arbitrary attributes to an element builder.
		/// </summary>
		public HtmlElement WithAttribute(string name, string value)
		{
			// Union drops an exact key/value duplicate; a repeated name with a new value is kept
			// and wins later in CollectAttributes.
			this.AdditionalAttributes = (AdditionalAttributes ?? new KeyValuePair<string,string>[]{}).Union(new[] {new KeyValuePair<string, string>(name,value)});
			return this;
		}

		private Dictionary<string, string> CollectAttributes()
		{
			// Base attributes come first and additional ones after, so an additional attribute
			// with the same key overrides the element's own value.
			var seed = GetAttributes();
			if(AdditionalAttributes != null)
				seed = seed.Concat(AdditionalAttributes);
			var coll = new Dictionary<string,string>();
			foreach(var pair in seed)
			{
				coll[pair.Key] = pair.Value;
			}
			return coll;
		}
	}

	public static class HtmlElementExtensions{
		public static bool HasClass(this HtmlElement element, string classname)
		{
			var result = false;
			if(element.Class != null){
				// Splits on single spaces only, so tab-separated or differently cased class names
				// do not match.
				result = element.Class.Split(' ').Contains(classname);
			}
			return result;
		}
	}
}
