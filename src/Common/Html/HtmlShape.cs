namespace Common.Html
{
	/// <summary>The base-class of all HTML Shapes.</summary>
	public abstract class HtmlShape
	{
	}

	/// <summary>The shape of an HTML-table cell (td).</summary>
	public class HtmlCellShape : HtmlShape
	{
	}

	/// <summary>The shape of an HTML-block element.</summary>
	public class HtmlSectionShape : HtmlShape
	{
	}
}
