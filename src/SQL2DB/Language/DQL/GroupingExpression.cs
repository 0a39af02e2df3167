namespace SQL2DB.Language.DQL
{
	/// <summary>
	/// The GROUP BY list.
	/// </summary>
	internal class GroupingExpression
		: ValueList
	{
	}
}
