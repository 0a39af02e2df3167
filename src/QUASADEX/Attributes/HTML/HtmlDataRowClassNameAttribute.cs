/*
 * Supplies a class name through IHtmlClassNameAttribute; ClassName remains publicly settable, and
 * no AttributeUsage limits its targets.
 */
using System;

namespace QUASADEX.Attributes.HTML
{
	public class HtmlDataRowClassNameAttribute : Attribute, IHtmlClassNameAttribute
	{
		public string ClassName { get; set; }

		public HtmlDataRowClassNameAttribute(string name)
		{
			ClassName = name;
		}
	}
}
