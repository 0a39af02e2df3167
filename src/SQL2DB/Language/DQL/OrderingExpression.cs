using SQL2DB.Extensions;
using SQL2DB.Language.Abstract;
using SQL2DB.LogicalSchema;
using SQL2DB.QueryPlanning;
using System.Collections.Generic;
using System.Linq;

namespace SQL2DB.Language.DQL
{
	/// <summary>
	/// ORDER BY list that also supplies search arguments for the planner, one per item that sorts
	/// directly on a query column.
	/// </summary>
	internal class OrderingExpression
		: ValueList<OrderingValue>
		, ISearchArgumentSource
	{
		public IEnumerable<ISearchArgument> QuerySearchArguments()
		{
			// The position i is passed on, so each search argument keeps its place in the ORDER BY
			// list even when earlier items are skipped.
			int n = Count;
			for (int i = 0; i < n; i++)
			{
				var item = this[i];

				// Null items and items that sort on anything but a plain query column give no
				// search argument but still use up a position.
				if (item == null)
					continue;
				var q = item.Expression as IQueryColumn;
				if (q == null)
					continue;

				var a = new SearchArgument(q, item.Order, i);
				yield return a;
			}

			yield break;
		}
	}

	/// <summary>
	/// Contains the relation between an expression and sorting direction.
	/// </summary>
	internal class OrderingValue
		: Bucket
	{
		/// <summary>
		/// Get or Set how the value should be sorted.
		/// </summary>
		public SortOrder Order
		{
			get;
			set;
		}
		/// <summary>
		/// Get the expression to sort by.
		/// </summary>
		public Bucket Expression
		{
			get;
			private set;
		}

		public OrderingValue(Bucket expression, SortOrder order)
		{
			this.Order = order;
			Expression = expression;
		}

		/// <summary>
		/// The validated bucket may be a different object, so Expression is replaced by it instead
		/// of being kept.
		/// </summary>
		public override void Validate(ISQLResolutionContext nc)
		{
			this.Expression = nc.ValidateBucket(this.Expression);
		}

		/// <summary>
		/// Ascending is left out because it is the default, so only DESC is written.
		/// </summary>
		public override void GetReparseableString(IRewriteContext sb)
		{
			sb.Write(Expression);
			if (Order == SortOrder.Descending)
				sb.Append(" DESC");
		}
	}
}
