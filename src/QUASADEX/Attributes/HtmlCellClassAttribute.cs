/*
 * Rendering attribute for properties and fields that supplies a class name through
 * IHtmlClassNameAttribute; the name is read-only after construction.
 */
using System;

namespace QUASADEX.Attributes
{
	using HTML;

	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class HtmlCellClassAttribute : HtmlRenderingAttribute, IHtmlClassNameAttribute
	{
		public string ClassName { get; private set; }

		public HtmlCellClassAttribute(string css)
		{
			ClassName = css;
		}
	}
}
