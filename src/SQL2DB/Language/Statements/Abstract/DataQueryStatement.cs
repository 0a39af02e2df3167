/*
 * Models a SELECT-style data query that can act as a plain query, an expression, a quantified
 * expression or a variable assignment. It also validates and rewrites its value list and writes
 * itself back out as SQL text. Validate runs the base validation first, then ValidateValueList
 * replaces Values with validated buckets. For top-level queries that are not expressions, it also
 * expands wildcards into concrete columns. GetDataType and GetReparseableString read Values, so
 * they only show the rewritten list after Validate has run.
 */
using Common;
using SQL2DB.Extensions;
using SQL2DB.Language.Abstract;
using SQL2DB.Language.Queries;
using SQL2DB.LogicalSchema;
using System.Linq;


namespace SQL2DB.Language.Statements.Abstract
{
    abstract class DataQueryStatement : DataStatement
    {
        bool _isassignment;
        bool _isquantified;
        bool _isexpression;
        /// <summary>
        /// Records whether SetIsAssignment has been called at least once, so later calls can detect
        /// a mix of assignment and non-assignment values.
        /// </summary>
        bool _waset = false;

        sealed public override bool IsAssignment { get { return _isassignment; } }

        public override bool IsExpression { get { return _isexpression; } }
        sealed public override bool IsQuantified { get { return _isquantified; } }
        /// <summary>
        /// A query is a subquery exactly when ParentStatement returns non-null, and the base
        /// property always returns null.
        /// </summary>
        public bool IsSubQuery { get { return ParentStatement != null; } }
        protected override IParentResolutionContext ParentRC => ParentStatement;
        #region API
        public virtual DataStatement ParentStatement { get { return null; } }
        #endregion
        #region Setters
        /// <summary>
        /// Requires ProcedureRC to be null. Quantified implies expression, so SetIsExpression runs
        /// here too: calling this twice, or after SetIsExpression, fails a runtime check.
        /// </summary>
        public void SetQuantified()
        {
            SQL2DB.Diagnostics.RuntimeChecking.Check(ProcedureRC == null);
            SQL2DB.Diagnostics.RuntimeChecking.Check(!_isquantified);
            SetIsExpression();
            _isquantified = true;
        }

        public void SetIsExpression()
        {
            SQL2DB.Diagnostics.RuntimeChecking.Check(!_isexpression);
            _isexpression = true;
        }

        protected void SetIsAssignment(bool value)
        {
            if (_waset && value != _isassignment)
            {
                Log.Warning("W2138-28: SQL query contain assignments and expressions, expression results will be ignored.");
                return;
            }
            _isassignment = value;
            _waset = true;
        }
        #endregion

        public override LogicalSchema.IDataType GetDataType()
        {
            // An expression query takes its type from its first value alone; an empty Values list
            // makes First throw.
            if (!IsExpression) return base.GetDataType();
            return Values.First().GetDataType();
        }

        public override void Validate(ISQLResolutionContext nc)
        {
            base.Validate(nc);
            ValidateValueList();
        }

        void ValidateValueList()
        {
            ValueList valuelist = new ValueList();
            foreach (var value in Values)
            {
                Bucket x = this.ValidateBucket(value);

                // A wildcard in a top-level, non-expression query is replaced by one QueryColumn
                // per column of every SELECT table this query owns. In a subquery or expression it
                // is kept as is.
                if (x is ColumnWildcard)
                {
                    if (!IsSubQuery && !IsExpression)
                    {
                        // We're expanding .* to include all known columns
                        // in 'FROM' clause we're have no entries in SELECT <value-list>
                        foreach (var table in Tables.Where(t => t.Origin == this).Where(t => t.Action == TableAction.SELECT))
                        {
                            foreach (var col in table.Table.Columns)
                                valuelist.Add(new QueryColumn(table, col));
                        }
                    }
                    else
                    {
                        valuelist.Add(x);
                    }
                    continue;
                }

                if (x is not null)
                {
                    // Only non-wildcard values update the assignment mode, so wildcards never take
                    // part in the mixing check.
                    SetIsAssignment(x is VariableAssignment);
                    valuelist.Add(x);
                    continue;
                }

                else throw new System.ArgumentException($"E2467-33: SQL query value {value.ToSQL().Quote()} [{value.GetType().Name}] was not accepted.");
            }
            // Values is replaced only after every value validated; any rejected value throws
            // before this point and leaves Values unchanged.
            Values = valuelist;
        }

        public override void GetReparseableString(IRewriteContext sb)
        {
            // SELECT 
            sb.Append("SELECT ");
            // The separator is empty before the first value and ", " after it, giving "SELECT a,
            // b".
            string s = string.Empty;
            foreach (var val in Values)
            {
                sb.Append(s);

                if (val != null) val.GetReparseableString(sb);

                s = ", ";
            }
            // FROM
            if (Tables.Any())
            {
                sb.Append(" FROM ");

                // Only sources that are also rewrite elements are written into the FROM clause.
                foreach (ITableSource src in Sources.OfType<ISQLRewriteElement>())
                    sb.Write(src);
            }
            // WHERE
            if (!Condition.IsEmpty)
            {
                sb.Append(" WHERE ");

                Condition.GetReparseableString(sb);
            }
            // GROUP BY
            if (Grouping != null)
            {
                sb.Append(" GROUP BY ");
                Grouping.GetReparseableString(sb);
            }
            // ORDER BY
            if (Ordering != null)
            {
                sb.Append(" ORDER BY ");
                Ordering.GetReparseableString(sb);
            }
        }
    }
}
