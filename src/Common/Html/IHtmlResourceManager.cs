/*
 * Translates a single resource identifier, or all resources within a block of text.
 */
namespace Common.Html
{
	public interface IHtmlResourceManager
	{
		string TranslateResourceIdentifier(string resid);
		string TranslateResources(string text);
	}
}
