namespace Common.Html
{
	public static class HtmlDataAttributeNames
	{
		// use by resource ID translator
		public const string DataContextURI = "data-context-uri";
		/// <summary>
		/// Data attribute that holds a path.
		/// </summary>
		public const string DataPath = "data-path";
	}
}
