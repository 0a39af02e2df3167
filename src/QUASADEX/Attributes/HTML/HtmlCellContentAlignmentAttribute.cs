/*
 * Rendering attribute for properties and fields that holds one horizontal alignment value; having
 * only a getter, the value is fixed at construction.
 */
using System;

namespace QUASADEX.Attributes.HTML
{
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class HtmlCellContentAlignmentAttribute : HtmlRenderingAttribute
	{
		public HorizontalContentAlignment HorizontalAlignment { get; }

		public HtmlCellContentAlignmentAttribute(HorizontalContentAlignment alignment)
		{
			HorizontalAlignment = alignment;
		}
	}
}
