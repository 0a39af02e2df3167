/*
 * Rendering attribute for properties and fields that stores the name of another property as a
 * plain string, without checking that such a member exists.
 */
using System;

namespace QUASADEX.Attributes.HTML
{
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class HtmlCellLinkAttribute : HtmlRenderingAttribute
	{
		public string ReferencePropertyName { get; private set; }

		public HtmlCellLinkAttribute(string referencepropertyname)
		{
			ReferencePropertyName = referencepropertyname;
		}
	}
}
