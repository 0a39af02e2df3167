/*
 * Parameterless rendering marker for properties and fields, derived from HtmlRenderingAttribute
 * and carrying no data.
 */
using System;

namespace QUASADEX.Attributes
{
	using HTML;

	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class HtmlHiddenCellAttribute : HtmlRenderingAttribute
	{
		public HtmlHiddenCellAttribute()
		{
		}
	}
}
