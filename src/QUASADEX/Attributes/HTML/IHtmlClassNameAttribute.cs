namespace QUASADEX.Attributes.HTML
{
	/// <summary>
	/// An attribute naming the CSS class of a table, row or cell.
	/// </summary>
	public interface IHtmlClassNameAttribute
	{
		string ClassName { get; }
	}
}
