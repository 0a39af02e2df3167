/*
 * Supplies sixteen HTML-related types through ITypeSet from one static array, which is built once
 * when the class is first used.
 */
using Common.Html;
using Common.Html.Elements;
using System;
using System.Collections.Generic;

namespace Common.Configuration
{
	public class CommonHtmlTypeSet : ITypeSet
	{
		private static readonly Type[] _types = new Type[]
		{
			typeof(HtmlContainer),
			typeof(HtmlElement),
			typeof(HtmlElementFactory),
			typeof(HtmlWriterBase),
			typeof(IBrowserHtmlWriter),
			typeof(HtmlCompactifier),
			typeof(HtmlEncoding),
			typeof(HtmlRewriter),
			typeof(HtmlElementExtensions),
			typeof(StaticHtmlResourceManager),
			typeof(HtmlShapeContext),
			typeof(Div),
			typeof(IFrame),
			typeof(Input),
			typeof(Hyperlink),
			typeof(Section),
		};

		/// <summary>
		/// Returns the shared array itself, so every call sees the same instance and the same
		/// order.
		/// </summary>
		public IEnumerable<Type> GetTypes()
		{
			return _types;
		}
	}
}
