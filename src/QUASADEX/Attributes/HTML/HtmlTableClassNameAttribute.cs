/*
 * Carries an optional class name through IHtmlClassNameAttribute.
 */
using System;

namespace QUASADEX.Attributes.HTML
{
	public class HtmlTableClassNameAttribute : Attribute, IHtmlClassNameAttribute
	{
		public string ClassName { get; set; }

		/// <summary>
		/// When the name is omitted, ClassName stays null.
		/// </summary>
		public HtmlTableClassNameAttribute(string name = null)
		{
			ClassName = name;
		}
	}
}
