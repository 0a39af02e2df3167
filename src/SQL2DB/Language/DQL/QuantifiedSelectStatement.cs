using SQL2DB.Language.Abstract;
using SQL2DB.Language.Statements.Abstract;

namespace SQL2DB.Language.DQL
{
	/// <summary>
	/// Encapsulates select queries that produce only a single value to a subquery.
	/// </summary>
	internal class QuantifiedSelectStatement
		: SubQueryStatement
	{
		/// <summary>
		/// Created already marked as quantified, so no caller has to mark it later.
		/// </summary>
		public QuantifiedSelectStatement(DataStatement parent)
			: base(parent)
		{
			this.SetQuantified();
		}
	}
}
