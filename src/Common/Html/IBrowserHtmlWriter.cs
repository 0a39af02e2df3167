namespace Common.Html
{
	/// <summary>
	/// An HTML writer for a browser page; it has the public members of any shaped HTML writer.
	/// </summary>
	public interface IBrowserHtmlWriter : IHtmlWriterShape
	{
	}
}
