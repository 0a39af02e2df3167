/*
 * Describes a predicate on a query column that can be used for index access. There are two forms:
 * a column compared with a right-hand bucket through an operator, with its kind, or an ordering
 * argument with a sort direction and a position. IsConstant, Value and BoundaryCondition are
 * worked out again on each access from the column, the right-hand side and the kind.
 */
using System;
using System.Text;
using Common;
using SQL2DB.Language;
using SQL2DB.Language.Queries.Conditions;
using SQL2DB.Language.Relations;
using SQL2DB.LogicalSchema;

namespace SQL2DB.QueryPlanning
{
    internal sealed class SearchArgument
        : ISearchArgument
    {
        public object BoundaryCondition => GetBoundaryCondition();

        public ArgumentKind Kind { get; }

        public object Value => GetValue();

        public IQueryColumn Column { get; }

        public IOperator Operator { get; }

        public bool IsConstant => GetIsConstant();

        public object Origin { get; }

        /// <summary>
        /// Column, operator and right-hand side must not be null; origin may be null.
        /// </summary>
        public SearchArgument(IQueryColumn column, Bucket rhs, ArgumentKind kind, IOperator op, Bucket origin)
        {
            Column = column ?? throw new ArgumentNullException("column");
            Operator = op ?? throw new ArgumentNullException("op");
            RHS = rhs ?? throw new ArgumentNullException("rhs");
            Origin = origin;
            Kind = kind;
        }

        /// <summary>
        /// This form sets no operator or right-hand side, so Value and BoundaryCondition throw
        /// InvalidOperationException for it.
        /// </summary>
        public SearchArgument(IQueryColumn column, SortOrder order, int position)
        {
            Column = column ?? throw new ArgumentNullException("column");

            if (order == SortOrder.Descending)
            {
                Kind = new DescendingOrderingArgument()
                {
                    Position = position
                };
            }
            else
            {
                Kind = new AscendingOrderingArgument()
                {
                    Position = position
                };
            }
        }

        public override string ToString()
        {
            return "SearchArgument(" + Column?.ToString() + ", " + Kind?.ToString() + ")";
        }

        public string ToDebugString()
        {
            StringBuilder sb = new StringBuilder();
            // An asterisk marks a constant argument.
            sb.AppendFormat(" {0,3}", GetIsConstant() ? "*" : "");
            sb.AppendFormat(" {0,-20}", Column.Alias.Name.SQLIDQuote() + "." + Column.Name.SQLIDQuote());
            sb.AppendFormat(" {0:0.00000,10}", Kind.SelectivityFactor);
            sb.AppendFormat(" {0,-30}", Kind);
            sb.AppendFormat(" {0,-5}", Operator?.GetReparseableString());
            sb.AppendFormat(" {0,-20}", RHS);
            return sb.ToString();
        }

        private Bucket RHS { get; }

        /// <summary>
        /// Only a SearchArgumentKind can be constant: a column with a static constant makes it so;
        /// otherwise it follows the right-hand side's own IsConstant.
        /// </summary>
        private bool GetIsConstant()
        {
            bool isconstant = false;
            if (Kind is SearchArgumentKind)
            {
                if (Column.StaticConstant != null)
                {
                    isconstant = true;
                }
                else if (RHS != null)
                {
                    isconstant = RHS.IsConstant;
                }
            }
            return isconstant;
        }

        /// <summary>
        /// The order of preference is a constant right-hand side, then the column's static
        /// constant, then the static constant of a right-hand column, and last the right-hand side
        /// itself.
        /// </summary>
        private object GetValue()
        {
            if (RHS == null)
            {
                throw new InvalidOperationException();
            }
            if (RHS.IsConstant)
            {
                return RHS;
            }
            if (Column.StaticConstant != null)
            {
                return Column.StaticConstant;
            }
            if (RHS is IQueryColumn col)
            {
                if (col.StaticConstant != null)
                {
                    return col.StaticConstant;
                }
            }
            return RHS;
        }

        private object GetBoundaryCondition()
        {
            // The kind chooses the boundary operator from Operator. Column and Value are cast to
            // Bucket, so a value of any other type throws InvalidCastException here.
            return new BinaryRelation((Bucket)Column, (Bucket)Value, Kind.GetBoundaryOperator(Operator));
        }
    }
}
