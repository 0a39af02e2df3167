/*
 * Describes one loop of a nested-iteration plan: the table alias it reads, the optional pivot
 * driving it, its cursor and jump labels, and the conditions tested inside it. FullScan,
 * IndexKeyLookup and IndexRangeScan add no members of their own and only mark the kind of access.
 */
using SQL2DB.Language.Queries.Conditions;
using SQL2DB.Language.Statements.Abstract;
using SQL2DB.LogicalSchema;
using SQL2DB.Op;
using SQL2DB.Op.Cursor;

namespace SQL2DB.QueryPlanning;

internal abstract class Iteration
{
    public IVariable CounterVariable;

    public ITableAlias Table { get; set; }

    public IPivot Pivot { get; set; }

    public double EstimatedRowCount { get; set; }

    public CursorOpen Cursor { get; set; }

    public Label ContinueLabel { get; set; }

    public Label ScanComplete { get; set; }

    public AllCondition BoundaryCondition { get; set; }

    public AllCondition ApplicableConditions { get; set; }

    public bool IsOuter => Table.JoinType == JoinType.Outer;

    /// <summary>
    /// Quantification applies only when the table comes from a DataStatement; any other origin
    /// gives false and a null result variable.
    /// </summary>
    public bool IsQuantified => (Table.Origin as DataStatement)?.IsQuantified ?? false;

    public IVariable QuantificationResult => (Table.Origin as DataStatement)?.QuantificationResult;

    /// <summary>
    /// A loop without a pivot is never unique.
    /// </summary>
    public bool IsUnique => Pivot?.IsUnique ?? false;
}

internal class FullScan : Iteration
{
}

internal class IndexKeyLookup : Iteration
{
}

internal class IndexRangeScan : Iteration
{
}
