/*
 * Represents an UPDATE statement. Validation resolves the target table and each SET assignment,
 * and marks the target as a key update when an assigned column belongs to any of the table's
 * indexes. Plan validation then decides whether the target needs a spooler. The statement is
 * written back as SQL text with SET, an optional FROM and a WHERE part.
 */
using System.Linq;

using SQL2DB.Exceptions;
using SQL2DB.Extensions;
using SQL2DB.Language.Statements.Abstract;
using SQL2DB.Language.Queries;
using SQL2DB.LogicalSchema;
using SQL2DB.QueryPlanning;
using SQL2DB.QueryPlanning.Plans;
using SQL2DB.Language.Abstract;

namespace SQL2DB.Language.DML
{
	/// <summary>
	/// Implements a resolvable object for an UPDATE statement.
	/// </summary>
	internal class UpdateStatement
		: DMLStatement
	{
		/// <summary>
		/// Intializes a new instance of the UpdateStatement.
		/// </summary>
		public UpdateStatement(object tablename)
		{
			SetAffectedTable(new TableAlias(tablename, TableAction.UPDATE));
		}

		public override void GetReparseableString(IRewriteContext sb)
		{
			var aliases = this.Tables;
			var first = aliases.First();
			sb.Append("UPDATE ");
			((ISQLRewriteElement)first).GetReparseableString(sb);
			sb.Append(" SET ");
            string separator= string.Empty;
			foreach (var v in this.Values)
			{
				sb.Append(separator);
				v.GetReparseableString(sb);
                separator = ", ";
			}
			
			if (aliases.Skip(1).Any())
			{
				sb.Append(" FROM ");
				separator = string.Empty;
				foreach (var a in aliases.Skip(1))
				{
					sb.Append(separator);
					((ISQLRewriteElement)a).GetReparseableString(sb);
					separator = ", ";
				}
			}
			if (this.Condition != null)
			{
				sb.Append(" WHERE ");
				this.Condition.GetReparseableString(sb);
			}
		}

		public override void Validate(ISQLResolutionContext ncschema)
		{
			base.Validate(ncschema);
            ncschema.Validate(this.AffectedTable);

            for (int i = 0; i < this.Values.Count; i++)
			{
				object value = Values[i];
				// Each SET item must resolve to a ColumnValueBinding; any other result raises a
				// ParserException.
				value = ISQLResolutionContextExtensions.Validate(this, value);
				if (!(value is ColumnValueBinding))
					throw new ParserException("E2431-02: SQL expected [ColumnValueBinding], got [" + value.GetType().Name + "].");
                var cv = (ColumnValueBinding)value;
                var indexes = this.AffectedTable.Table.Indexes;
                // This loop can only set IsKeyUpdate to true, so one assignment to an indexed
                // column marks the whole statement.
                foreach (var index in indexes)
                {
                    if(index.MatchAnyColumn(cv.Column.Name))
                    {
                        this.AffectedTable.IsKeyUpdate = true;
                    }
                }
                Values[i] = cv;
			}
			Condition?.Validate(this);
		}

        protected override Plan ValidatePlan(Plan argument)
        {
            var plan = (NestedIteration)argument;
            var target = this.AffectedTable;
            var targetIteration = plan.QueryScan(target);
            var tablealiases = this.Tables;
            // A spooler is needed when key columns change on a scan estimated at more than one
            // row, or when another alias in the statement names the same table, as in a self-join
            // in FROM.
            if (target.IsKeyUpdate && targetIteration.EstimatedRowCount > 1)
            {
                target.RequireSpooler = true;
            }
            else
            {
                // Reference comparison separates the target alias from other aliases of the same
                // table.
                target.RequireSpooler = tablealiases.Any(e => (object)e != (object)target && e.Table == target.Table);
            }
            return plan;
        }
    }
}
