/*
 * Supplies default behavior for query-planning argument kinds: zero selectivity, the type name as
 * text, a cursor-direction query that logs a warning and returns false, and no boundary operator,
 * for subclasses to override.
 */
using SQL2DB.Interfaces;
using SQL2DB.LogicalSchema;

namespace SQL2DB.QueryPlanning
{
    public abstract class ArgumentKind
    {
        public virtual double SelectivityFactor => 0.0;

        public override string ToString() => GetType().Name;

        public virtual bool GetCursorDirection(ref CursorDirection already, SortOrder order)
        {
            Common.Log.Warning("[ArgumentKind] class [{0}] does not play [GetCursorDirection].", GetType().Name);
            return false;
        }

        public virtual IOperator GetBoundaryOperator(IOperator sop)
        {
            return null;
        }
    }
}
