/*
 * Holds a DELETE statement whose target table is registered as the affected table, and writes it
 * back as SQL text. The first table alias follows DELETE, any further aliases form a FROM list,
 * and a non-empty condition adds a WHERE part.
 */
using SQL2DB.Extensions;
using SQL2DB.Interfaces;
using SQL2DB.Language.Abstract;
using SQL2DB.Language.Queries;
using SQL2DB.Language.Statements.Abstract;
using SQL2DB.LogicalSchema;
using SQL2DB.Op;
using SQL2DB.Op.Load;
using SQL2DB.QueryPlanning;
using SQL2DB.QueryPlanning.Plans;
using System.Linq;

namespace SQL2DB.Language.DML
{
	internal class DeleteStatement
		: DMLStatement
	{
		public DeleteStatement(object tablename)
		{
			SetAffectedTable(new TableAlias(tablename, TableAction.DELETE));
		}

		public override void GetReparseableString(IRewriteContext sb)
		{
			var aliases = this.Tables;
			var first = aliases.First();
			sb.Write("DELETE ");
			sb.Write(first);
			var rest = aliases.Skip(1);
			if (rest.Any())
			{
				sb.Append(" FROM ");
				bool sep = false;
				foreach (var a in rest)
				{
					// The separator goes before every alias except the first.
					if (sep)
						sb.Append(", ");
					sb.Write(a);
					sep = true;
				}
			}
			if(!this.Condition.IsEmpty)
			{
				sb.Append(" WHERE ");
				sb.Write(Condition);
			}
		}
	}
}
