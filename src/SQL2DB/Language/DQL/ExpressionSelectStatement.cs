using SQL2DB.Language.Statements.Abstract;

namespace SQL2DB.Language.DQL
{
	/// <summary>
	/// A select nested in an expression, "(SELECT x FROM ...)", that gives one value to its outer
	/// statement.
	/// </summary>
	internal class ExpressionSelectStatement
		: SubQueryStatement
	{
		public ExpressionSelectStatement(DataStatement parent)
			: base(parent)
		{
			this.SetIsExpression();
		}
	}
}
