/*
 * Header-row counterpart of the data-row class name attribute, exposing a publicly settable
 * ClassName through IHtmlClassNameAttribute.
 */
using System;

namespace QUASADEX.Attributes.HTML
{
	public class HtmlHeaderRowClassNameAttribute : Attribute, IHtmlClassNameAttribute
	{
		public string ClassName { get; set; }

		public HtmlHeaderRowClassNameAttribute(string name)
		{
			ClassName = name;
		}
	}
}
