/*
 * Builds a query execution plan from the tables, sources, WHERE relations, grouping and ordering
 * passed in through the fluent With* methods. Every derived value (search arguments, query tables,
 * combined condition, ordering columns, grouping flag and the plan itself) is a Lazy that
 * Invalidate recreates, so each is computed once, on first read. Reading Plan pulls the others in
 * a fixed order: Tables forces SearchArguments and attaches each argument to its alias's query
 * table before pivots are asked for. ValidatePlan then greedily adds one scan per table to a
 * NestedIteration, hands each loop the conditions that have become testable, and wraps the result
 * in Aggregation and then Sorting when needed. Only WithTables and WithSources reset the cached
 * values, so conditions, grouping and ordering must be set before Plan or any derived property is
 * first read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Common;
using SQL2DB.Diagnostics;
using SQL2DB.Language;
using SQL2DB.Language.Abstract;
using SQL2DB.Language.DQL;
using SQL2DB.Language.Queries.Conditions;
using SQL2DB.LogicalSchema;
using SQL2DB.QueryPlanning.Plans;

namespace SQL2DB.QueryPlanning;

internal class IndexSelector
{
    /// <summary>
    /// Lazy caches for the derived values; Invalidate replaces all of them together so none
    /// outlives a change of tables or sources.
    /// </summary>
    private Lazy<Plan> _plan;
    private Lazy<IQueryTable[]> _tables;
    private Lazy<ISearchArgument[]> _searcharguments;
    private readonly List<ITableAlias> _giventables;
    private readonly AllCondition _givenconditions;
    private Lazy<OrderingColumns> _orderingcolumns;
    private readonly List<ITableSource> _sources;
    private Lazy<bool> _isgroupingrequired;
    private Lazy<AllCondition> _condition;
    private OrderingExpression _ordering;
    private GroupingExpression _grouping;
    /// <summary>
    /// Set as a side effect of ValidateOrderingColumns, so it is only meaningful after
    /// OrderingColumns has been read.
    /// </summary>
    private bool _hasexpressionordering;

    protected AllCondition Condition => _condition.Value;

    protected bool IsGroupingRequired => _isgroupingrequired.Value;

    /// <summary>
    /// OrderingColumns is evaluated first, which runs ValidateOrderingColumns and sets the
    /// expression flag before it is read; after ValidatePlan has removed the index-satisfied
    /// columns, the count covers only the ordering that still needs a sort.
    /// </summary>
    protected bool IsSortingRequired => 0 < OrderingColumns.Count || _hasexpressionordering;

    public Plan Plan => _plan.Value;

    protected ISearchArgument[] SearchArguments => _searcharguments.Value;

    protected IQueryTable[] Tables => _tables.Value;

    protected OrderingColumns OrderingColumns => _orderingcolumns.Value;

    public IndexSelector()
    {
        _giventables = new List<ITableAlias>();
        _givenconditions = new AllCondition();
        _sources = new List<ITableSource>();
        // The properties read the Lazy fields directly, so they must exist before any of them is
        // used.
        Invalidate();
    }

    protected bool ShowPivots => ClassTrace.IsTraceEnabled(typeof(QueryPivotsTraceFlag));

    /// <summary>
    /// Calls are removed at compile time unless VERBOSE is defined, arguments included.
    /// </summary>
    [Conditional("VERBOSE")]
    protected void Trace(string message, params object[] data)
    {
        Log.CreateDebug().WithHeader("[{0,-30}] {1}", GetType().Name, message).WithData(data).Submit();
    }

    [Conditional("DEBUG")]
    protected void Trace(bool condition, string message, params object[] data)
    {
        if (condition)
        {
            Log.CreateDebug().WithHeader("[{0,-30}] {1}", GetType().Name, message).WithData(data).Submit();
        }
    }

    public IndexSelector WithTables(IEnumerable<ITableAlias> tables)
    {
        _giventables.AddRange(tables);
        Invalidate();
        return this;
    }

    public IndexSelector WithSources(IEnumerable<ITableSource> sources)
    {
        _sources.AddRange(sources);
        Invalidate();
        return this;
    }

    public IndexSelector WithCondition(Bucket condition)
    {
        // A null condition is ignored rather than added as a relation.
        if (condition != null)
        {
            _givenconditions.AddRelation(condition);
        }
        return this;
    }

    public IndexSelector WithGrouping(GroupingExpression argument)
    {
        _grouping = argument;
        return this;
    }

    public IndexSelector WithOrdering(OrderingExpression argument)
    {
        _ordering = argument;
        return this;
    }

    private void Invalidate()
    {
        _plan = new Lazy<Plan>(ValidatePlan);
        _tables = new Lazy<IQueryTable[]>(ValidateTables);
        _condition = new Lazy<AllCondition>(ValidateCondition);
        _searcharguments = new Lazy<ISearchArgument[]>(ValidateSearchArguments);
        _orderingcolumns = new Lazy<OrderingColumns>(ValidateOrderingColumns);
        _isgroupingrequired = new Lazy<bool>(ValidateIsGroupingRequired);
    }

    private ISearchArgument[] ValidateSearchArguments()
    {
        List<ISearchArgument> arguments;
        // WHERE relations that touch outer tables are left out because they must be tested after
        // all loops and cannot drive an index.
        var all = Enumerable.OfType<ISearchArgumentSource>(new AllCondition[]
        {
            new AllCondition(_givenconditions.Relations.Where(r => !IsOuterWhere(r)))
        });
        if (_ordering != null && 0 < _ordering.Count)
        {
            all = all.Append(_ordering);
        }
        all = all.Concat(_sources.OfType<ISearchArgumentSource>());
        arguments = all.SelectMany(s => s.QuerySearchArguments()).ToList();

        // Maps each ordered column to its ordering kind; ToDictionary throws if one column yields
        // two ordering arguments.
        var orderingDictionary = arguments.Where(a => a.Kind is OrderingArgumentKind).ToDictionary(a => a.Column, a => (OrderingArgumentKind)a.Kind);

        foreach (var arg in arguments)
        {
            if (arg.Kind is BoundArgument BoundArgument && orderingDictionary.TryGetValue(arg.Column, out var orderingKind))
            {
                // A lower bound on a column ordered ascending, or an upper bound on one ordered
                // descending, is marked so that BoundArgument adds its small tie-break to the
                // selectivity factor.
                BoundArgument.MatchesOrdering = (BoundArgument is LowerBoundArgument && orderingKind is AscendingOrderingArgument)
                  || (BoundArgument is UpperBoundArgument && orderingKind is DescendingOrderingArgument);
            }
        }

        return arguments.ToArray();
    }

    private IQueryTable[] ValidateTables()
    {
        var tables = new List<IQueryTable>();
        // Registers each search argument with its alias's query table so that GetPivots can build
        // pivots from them later; only the given tables are returned.
        foreach (ISearchArgument arg in SearchArguments)
        {
            arg.Column.Alias.GetQueryTable().AddSearchArgument(arg);
        }
        foreach (ITableAlias table in _giventables)
        {
            tables.Add(table.GetQueryTable());
        }
        return tables.ToArray();
    }

    private AllCondition ValidateCondition()
    {
        AllCondition condition = new(_givenconditions);
        // Each source contributes its own conditions on top of a copy of the given relations.
        foreach (ICondition given in _sources.Select(s => s.GetConditions()))
        {
            condition.AddCondition(given);
        }
        return condition;
    }

    private bool ValidateIsGroupingRequired()
    {
        var grouping = false;
        if (_grouping != null)
        {
            grouping = true;
        }
        return grouping;
    }

    /// <summary>
    /// Collects the ORDER BY items that are plain query columns, in order, so that index scans can
    /// later remove the ones they already deliver.
    /// </summary>
    private OrderingColumns ValidateOrderingColumns()
    {
        List<OrderingColumn> columns = new();
        _hasexpressionordering = false;
        if (_ordering != null)
        {
            foreach (OrderingValue value in _ordering)
            {
                if (value.Expression is IQueryColumn qcol)
                {
                    columns.Add(new OrderingColumn(value, qcol));
                }
                else
                {
                    // A non-column expression anywhere in ORDER BY drops all ordering columns, and
                    // the Sorting step is always added.
                    _hasexpressionordering = true;
                    columns.Clear();
                    break;
                }
            }
        }
        return new OrderingColumns(columns);
    }

    private Plan ValidatePlan()
    {
        Plan plan;
        NestedIteration qep = new();
        List<IQueryTable> tables = Tables.ToList();
        AllCondition conditions = Condition;

        // Relations that are testable before any table is read go before the outermost loop.
        qep.BeforeCondition = GetSelectedConditions(ref conditions, null);

        while (0 < tables.Count)
        {
            ITableAlias table;
            List<IPivot> selected;
            List<IQueryTable> leftover;

            IPivot pivot = null;
            // Only tables whose alias can currently be selected are candidates; the check demands
            // at least one, or the loop could not progress.
            leftover = tables.Where(t => t.Alias.CanSelect).ToList();
            RuntimeChecking.Check(leftover.Any());

            // Pivots from all candidate tables are ranked together, and a higher Selectivity value
            // means a preferred access path.
            selected = leftover.SelectMany(e => e.GetPivots()).OrderByDescending(p => p.Selectivity).ToList();

            IConstraint index;
            Iteration iter;
            if (selected.Count == 0)
            {
                // With no pivot, the first candidate is fully scanned, and its primary key stands
                // in as the index when matching the ordering.
                table = leftover.First().Alias;
                index = table.Table.PrimaryKey;
                iter = qep.AddScan(table, null);
            }
            else
            {
                pivot = selected.First();
                // Relations answered exactly by the pivot's key arguments are marked as covered,
                // so GetSelectedConditions drops them instead of testing them again.
                foreach (ISearchArgument source in pivot.SearchArguments.Where(e => e.Kind is KeyArgument))
                {
                    if (source.Origin is ISearchArgumentOrigin origin)
                    {
                        origin.SetConveredByKeyArgument(source);
                    }
                }
                table = pivot.Table;
                index = pivot.Index;
                iter = qep.AddScan(table, pivot);
            }
            tables.Remove(table.GetQueryTable());
            table.SetSelected();
            // Each loop takes the relations that are testable at this point; `conditions` keeps
            // shrinking through the ref parameter.
            iter.ApplicableConditions = GetSelectedConditions(ref conditions, pivot);
            // Drops the leading ORDER BY columns that this scan's index order already produces,
            // which can make the final Sorting step unnecessary.
            OrderingColumns.RemoveMatches(table, index, pivot != null ? pivot.Direction : CursorDirection.Forward);
        }
        // Whatever was never selected is tested after all loops.
        qep.RemainingConditions = conditions;
        plan = qep;
        if (IsGroupingRequired)
        {
            // Aggregation wraps the iteration, and Sorting wraps that, so sorting applies to
            // grouped rows.
            plan = new Aggregation(plan, _grouping);
        }
        if (IsSortingRequired)
        {
            plan = new Sorting(plan, _ordering);
        }
        return plan;
    }

    /// <summary>
    /// A WHERE relation on an outer table's columns holds for the joined row, the null row too:
    /// it is no search argument and is tested after all loops.
    /// </summary>
    private bool IsOuterWhere(Bucket relation)
        => _givenconditions.Relations.Contains(relation) && relation.GetSelfAndDescendants().OfType<IQueryColumn>().Any(c => c.Alias.IsOuter);

    /// <summary>
    /// Splits the relations three ways: those covered by a key argument are dropped, constant
    /// non-outer ones are returned, and the rest stay in `condition`. For example, {A covered, B
    /// constant, C not constant} returns {B} and leaves {C}. The method returns null when nothing
    /// was selected.
    /// </summary>
    private AllCondition GetSelectedConditions(ref AllCondition condition, IPivot pivot)
    {
        List<Bucket> conditions = new();
        List<Bucket> leftover = new();
        foreach (Bucket buc in condition.Relations)
        {
            if (buc is not ISearchArgumentOrigin origin || !origin.IsCovered)
            {
                if (buc.IsConstant && !IsOuterWhere(buc))
                {
                    conditions.Add(buc);
                }
                else
                {
                    leftover.Add(buc);
                }
            }
        }
        condition = new AllCondition(leftover);
        if (!conditions.Any())
        {
            return null;
        }
        return new AllCondition(conditions);
    }

}
