/*
 * Abstract base with no members, shared by the cell-level and wrapper rendering attributes.
 */
using System;

namespace QUASADEX.Attributes.HTML
{
	public abstract class HtmlRenderingAttribute : Attribute
	{
		protected HtmlRenderingAttribute()
		{
		}
	}
}
