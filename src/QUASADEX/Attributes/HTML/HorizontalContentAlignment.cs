namespace QUASADEX.Attributes.HTML
{
	/// <summary>
	/// Horizontal alignment of a cell's content.
	/// </summary>
	public enum HorizontalContentAlignment
	{
		Left,
		Center,
		Right,
	}
}
