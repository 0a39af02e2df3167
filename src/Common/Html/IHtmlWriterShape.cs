/*
 * Extends the HTML writer with a shape that can be checked for support and then set.
 */
namespace Common.Html
{
	public interface IHtmlWriterShape : IHtmlWriter
	{
		bool SupportShape(HtmlShape shape);
		HtmlShape SetShape(HtmlShape newshape);
	}
}
