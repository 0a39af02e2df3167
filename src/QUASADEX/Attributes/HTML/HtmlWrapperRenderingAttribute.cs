/*
 * Abstract, member-less layer beneath HtmlRenderingAttribute from which further rendering
 * attributes can derive.
 */
namespace QUASADEX.Attributes.HTML
{
	public abstract class HtmlWrapperRenderingAttribute : HtmlRenderingAttribute
	{
		protected HtmlWrapperRenderingAttribute()
		{
		}
	}
}
