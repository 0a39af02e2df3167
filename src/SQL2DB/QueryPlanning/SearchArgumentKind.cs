/*
 * Classifies search arguments as key, lower-bound, upper-bound or ordering, and gives Pivot the
 * selectivity factor for each kind. Bound and key kinds also decide whether a cursor direction
 * fits and which comparison operator marks the scan boundary.
 */
using System;
using SQL2DB.LogicalSchema;
using SQL2DB.LogicalSchema.Operators;

namespace SQL2DB.QueryPlanning;

public abstract class SearchArgumentKind : ArgumentKind
{
    /// <summary>
    /// Kinds that do not override this method throw when asked for a boundary operator.
    /// </summary>
    public override IOperator GetBoundaryOperator(IOperator sop)
    {
        throw new NotImplementedException($"E2138-04: search argument [{this}] does not implement [GetBoundaryOperator].");
    }
}

public abstract class BoundArgument : SearchArgumentKind
{
    protected abstract SortOrder CompatibleSortOrder { get; }

    public override double SelectivityFactor
    {
        get
        {
            // 1/e (about 0.368) ranks a bound below a key argument's 1.0; the 0.001 only breaks
            // ties in favour of a bound that agrees with the ordering.
            double factor = 1 / Math.Exp(1);
            if (MatchesOrdering)
            {
                factor += 0.001;
            }
            return factor;
        }
    }

    public bool MatchesOrdering { get; set; }

    /// <summary>
    /// Forward is needed when the index order equals the bound's compatible order, and Reverse
    /// otherwise; for example, a lower bound on a descending column needs Reverse. AnyDirection
    /// accepts and fixes the direction, while a conflict returns false and leaves `already`
    /// unchanged.
    /// </summary>
    public override bool GetCursorDirection(ref CursorDirection already, SortOrder order)
    {
        SortOrder tofit = CompatibleSortOrder;
        CursorDirection needed = order != tofit ? CursorDirection.Reverse : CursorDirection.Forward;
        switch (already)
        {
            case CursorDirection.AnyDirection:
                break;
            default:
                if (already != needed)
                {
                    return false;
                }
                break;
        }
        already = needed;
        return true;
    }

    /// <summary>
    /// Strict comparisons widen to inclusive ones for the boundary, so &gt; becomes &gt;= and &lt;
    /// becomes &lt;=; inclusive operators pass through, and any other operator throws.
    /// </summary>
    public override IOperator GetBoundaryOperator(IOperator op)
    {
        if (op is CompareGreaterOperator)
        {
            return new CompareGreaterEqualOperator();
        }
        if (op is CompareGreaterEqualOperator || op is CompareLessEqualOperator)
        {
            return op;
        }
        if (op is CompareLessOperator)
        {
            return new CompareLessEqualOperator();
        }
        throw new InvalidOperationException($"E2138-05: unexpected boundary operator [{op}].");
    }
}

public class KeyArgument : SearchArgumentKind
{
    public override double SelectivityFactor => 1.0;

    /// <summary>
    /// Key arguments fit either direction and leave the direction already chosen untouched.
    /// </summary>
    public override bool GetCursorDirection(ref CursorDirection already, SortOrder order) => true;

    public override IOperator GetBoundaryOperator(IOperator sop)
    {
        return sop;
    }
}

public abstract class LowerBoundArgument : BoundArgument
{
    protected override SortOrder CompatibleSortOrder => SortOrder.Ascending;
}

public class LowerInclusiveBoundArgument : LowerBoundArgument
{
}

public class LowerExclusiveBoundArgument : LowerBoundArgument
{
}

public abstract class UpperBoundArgument : BoundArgument
{
    protected override SortOrder CompatibleSortOrder => SortOrder.Descending;
}

public class UpperInclusiveBoundArgument : UpperBoundArgument
{
}

public class UpperExclusiveBoundArgument : UpperBoundArgument
{
}

public abstract class OrderingArgumentKind : ArgumentKind
{
    public abstract bool IsCompatible(SortOrder order);

    /// <summary>
    /// Position is shown in ToString after the kind name.
    /// </summary>
    public int Position { get; set; }

    public override string ToString() => base.ToString() + '(' + Position + ')';
}

public class AscendingOrderingArgument : OrderingArgumentKind
{
    public override bool IsCompatible(SortOrder order) => order == SortOrder.Ascending;
}

public class DescendingOrderingArgument : OrderingArgumentKind
{
    public override bool IsCompatible(SortOrder order) => order == SortOrder.Descending;
}
