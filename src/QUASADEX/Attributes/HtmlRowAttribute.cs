/*
 * Abstract, member-less base that derives directly from Attribute rather than from
 * HtmlRenderingAttribute.
 */
using System;

namespace QUASADEX.Attributes
{
	public abstract class HtmlRowAttribute : Attribute
	{
		protected HtmlRowAttribute()
		{
		}
	}
}
