/*
 * Turns a data statement's query plan into emitted cursor operations that form nested table loops,
 * one level per iteration entry of the plan's nested-iteration step. The query plan, iteration
 * array, aggregation, sorting and iteration value list are all read lazily from the statement.
 * Subclasses are expected to call AllocateCursors first, because it sets each entry's cursor,
 * continue label, boundary condition and scan-complete label. Header then reads these to emit the
 * loop prologue, and ReleaseCursors closes the cursors afterwards. Jumps between levels go through
 * the continue labels, and a loop that ends falls back to the enclosing level or to
 * EndOfIteration.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Common;
using SQL2DB.Extensions;
using SQL2DB.Factory;
using SQL2DB.Language;
using SQL2DB.Language.DQL;
using SQL2DB.Language.Queries;
using SQL2DB.Language.Queries.Conditions;
using SQL2DB.Language.Statements.Abstract;
using SQL2DB.LogicalSchema;
using SQL2DB.LogicalSchema.Operators;
using SQL2DB.Op;
using SQL2DB.Op.Cursor;
using SQL2DB.Op.Flow;
using SQL2DB.Op.Load;
using SQL2DB.Op.Stack;
using SQL2DB.Op.Variables;
using SQL2DB.PhysicalSchema;
using SQL2DB.QueryPlanning;
using SQL2DB.QueryPlanning.Plans;

using Plans = SQL2DB.QueryPlanning.Plans;

namespace SQL2DB.Parser.Generate
{
    internal abstract class IterationGenerator : StatementGenerator
    {
        /// <summary>
        /// Each part is resolved on first access, so overrides of ValidateQueryPlan and
        /// ValidateIterationValues run only when a property is first read, not inside the
        /// constructor.
        /// </summary>
        private readonly Lazy<IterationValueList> _iterationvalues;
        private readonly Lazy<Plan> _queryplan;
        private readonly Lazy<NestedIteration> _iterationplan;
        private readonly Lazy<Iteration[]> _iterations;
        private readonly Lazy<Plans.Aggregation> _groupplan;
        private readonly Lazy<Plans.Sorting> _sortplan;

        public int Count => Iterations.Length;

        protected NestedIteration IterationPlan => this._iterationplan.Value;

        public Plans.Sorting SortPlan => this._sortplan.Value;

        public Plans.Aggregation GroupPlan => this._groupplan.Value;

        protected Plan QueryPlan => this._queryplan.Value;

        public DataStatement Statement { get; }

        protected Iteration[] Iterations => this._iterations.Value;

        public IterationValueList IterationValues => this._iterationvalues.Value;

        /// <summary>
        /// Picks the innermost level that can loop back, for example the continue label of entry 1
        /// when entry 2 is a unique lookup without one; with no such level the whole iteration
        /// ends.
        /// </summary>
        protected Label ContinueLabel => Iterations.Where(e => e.ContinueLabel != null).LastOrDefault()?.ContinueLabel ?? this.EndOfIteration;

        /// <summary>
        /// Subclasses may redirect where control goes when the outermost loop is finished or a
        /// top-level condition fails.
        /// </summary>
        protected virtual Label EndOfIteration => this.StopLabel;

        protected Label StopLabel { get; }

        public IterationGenerator(StatementContext context, DataStatement statement)
            : base(context, statement)
        {
            this.Statement = statement ?? throw new ArgumentNullException(nameof(statement));

            this._queryplan = new Lazy<Plan>(ValidateQueryPlan);
            this._iterationplan = new Lazy<NestedIteration>(() => this.QueryPlan.Step<NestedIteration>());
            this._iterations = new Lazy<Iteration[]>(() => this.IterationPlan.Entries.ToArray());
            this._iterationvalues = new Lazy<IterationValueList>(ValidateIterationValues);
            this._groupplan = new Lazy<Plans.Aggregation>(() => this.QueryPlan.Step<Plans.Aggregation>());
            this._sortplan = new Lazy<Plans.Sorting>(() => this.QueryPlan.Step<Plans.Sorting>());

            // The index -1 gives this label a number that no per-entry label uses, since those are
            // numbered from 0.
            this.StopLabel = CreateStatementLabel("STOP", -1);
        }

        protected virtual Plan ValidateQueryPlan()
        {
            return this.Statement.QueryPlan;
        }

        /// <summary>
        /// Builds the columns the iteration produces; for ordered non-aggregate statements it also
        /// records which one-based field each ORDER BY expression sorts on.
        /// </summary>
        protected virtual IterationValueList ValidateIterationValues()
        {
            IterationValueList valuelist;

            if (this.Statement.IsAggregate)
            {
                if (this.GroupPlan != null)
                {
                    IEnumerable<Bucket> values = this.Statement.Values;

                    if (this.GroupPlan.Grouping is GroupingExpression grouping)
                    {
                        // Union drops duplicates, so a grouping expression already selected is not
                        // added twice.
                        values = values.Union(grouping);
                    }

                    if (this.SortPlan?.Ordering is OrderingExpression ordering)
                    {
                        values = values.Union(ordering.Select(e => e.Expression));
                    }

                    valuelist = new IterationValueList(values.GetQueryColumns());
                }
                else
                {
                    valuelist = new IterationValueList(this.Statement.Values);
                }
            }
            else
            {
                // Only aggregate statements may carry an aggregation step.
                Check(this.GroupPlan == null);

                if (this.SortPlan == null)
                {
                    valuelist = new IterationValueList(this.Statement.Values ?? new ValueList());
                }
                else
                {
                    // handle all non-ordering fields:
                    valuelist = new IterationValueList((this.Statement.Values ?? new ValueList()).Select(e => e is VariableAssignment assignment ? assignment.Value : e));

                    // .. and include all ordering fields, if not done so already:
                    // loop over all order values ...
                    foreach (var ordervalue in this.SortPlan.Ordering)
                    {
                        // .. and look up field id from the value list ..
                        var fieldid = this.FindMatchingFieldId(valuelist, ordervalue.Expression);
                        // Zero means no equivalent expression exists yet; FindMatchingFieldId
                        // never returns zero for a found entry.
                        if (fieldid == default)
                        {
                            // .. generate onw, if not found ..
                            valuelist.Add(ordervalue.Expression);
                            // The appended expression is last, so its one-based id equals the new
                            // count; with values [a, b] and ORDER BY c, c is added and gets id 3,
                            // while ORDER BY b would reuse id 2.
                            fieldid = valuelist.Count;
                        }

                        // .. and register it for sorting:
                        valuelist = valuelist.WithSortColumn(new SortColumn(ordervalue, fieldid));
                    }
                }
            }
            Trace(this.ShowVerbose, $"M4200-22: statement [{this.Statement}] iteration values:", valuelist.ToDebugListing());

            return valuelist;
        }

        /// <summary>
        /// Find the one-based field id of a bucket in list.
        /// </summary>
        /// <param name="list">List of SqlBuckets.</param>
        /// <param name="item">Searched item in list.</param>
        /// <returns>One-based index of bucket in list or 0 if bucket is not present inside list.</returns>
        private int FindMatchingFieldId(ValueList list, Bucket item)
        {
            var index = this.FindMatchingIndex(list, item);
            index = index >= 0 ? 1 + index : 0;
            return index;
        }

        /// <summary>
        /// Find index of item in list.
        /// </summary>
        /// <param name="list">List of SqlBuckets.</param>
        /// <param name="item">Searched item in list.</param>
        /// <returns>Index of item in list or -1 if item is not present inside list.</returns>
        private int FindMatchingIndex(ValueList list, Bucket item)
        {
            int result = -1;

            // The loop does not stop at the first hit, so when equivalent expressions repeat, the
            // last index wins.
            for (var index = 0; index < list.Count; ++index)
                if (BucketComparer.IsExpressionEquivalent(item, list[index]))
                    result = index;

            return result;
        }

        /// <summary>
        /// Opens one cursor per iteration in plan order and prepares the labels and conditions that
        /// Header and ContinueLabel rely on later.
        /// </summary>
        protected virtual void AllocateCursors()
        {
            for (var index = 0; index < this.Count; ++index)
            {
                var entry = this.Iterations[index];

                var pivot = entry.Pivot;

                // A pivot supplies the index and scan direction; without one the table is walked
                // along its primary key in forward order.
                IConstraint queryindex;
                var reverse = false;
                if (pivot != null)
                {
                    queryindex = pivot.Index;
                    reverse = pivot.Direction == CursorDirection.Reverse;
                }
                else
                    queryindex = entry.Table.Table.PrimaryKey;

                var cursoropen = new CursorOpen(entry.Table, queryindex, reverse);
                entry.Cursor = cursoropen;

                this.Emit(cursoropen);
                // A unique pivot yields at most one row, so that level has no loop-back point and
                // failures jump to an outer label instead.
                if (pivot == null || !pivot.IsUnique)
                    entry.ContinueLabel = CreateStatementLabel("CONTINUE", index);

                // Only a non-unique pivot scan needs a bound that ends the scan once the index
                // range is left.
                if (pivot != null && !pivot.IsUnique)
                    entry.BoundaryCondition = GenerateBoundaryCondition(entry);

                // Outer tables get a SKIP target that handles the case where no row matched.
                if (entry.IsOuter)
                    entry.ScanComplete = CreateStatementLabel("SKIP", index);
            }
        }

        /// <summary>
        /// Closes the cursors from the last entry to the first, the reverse of the order in which
        /// AllocateCursors opened them.
        /// </summary>
        protected virtual void ReleaseCursors()
        {
            var ndx = this.Count;
            while (ndx > 0)
            {
                var j = ndx - 1;
                var iteration = this.Iterations[j];

                this.Emit(new CursorClose(iteration.Cursor));
                ndx = j;
            }
        }

        /// <summary>
        /// For each level it positions the cursor, then steps to the next row. Rows that fail a
        /// condition are filtered out, and an outer level with no matching row yields a
        /// cleared-cursor row. Finally the remaining plan conditions are tested.
        /// </summary>
        protected virtual void Header()
        {
            EmitComment($"M4198-57: statement [{this.Statement}] iteration header:");
            EmitConditionBeforeHeader();

            for (var i = 0; i < Count; ++i)
            {
                var entry = Iterations[i];
                var cursor = entry.Cursor;

                EmitComment($"M4198-17: table [{entry.Table.Name}] iteration header:");
                EmitCounterInitialize(entry.CounterVariable);
                EmitCounterInitialize(entry.QuantificationResult);

                EmitOuterDependencyCheck(i, entry);
                EmitSearchRecord(entry);

                Emit(new CursorSelect(cursor, entry.IsUnique));

                // When this level runs out of rows, control returns to the nearest enclosing level
                // that can loop, or leaves the iteration.
                var continueLabel = GetPreviousContinueLabel(i) ?? EndOfIteration;

                EmitContinueLabel(entry);

                // A cleared outer cursor means the null row was already produced, so there is
                // nothing further to scan at this level.
                if (entry.IsOuter)
                {
                    Emit(new CursorGetProperty(cursor, CursorProperty.IsCleared));
                    Emit(new BranchIfTrue(continueLabel));
                }

                // Once a quantified level has counted a match, it stops scanning and returns to
                // the enclosing level.
                if (entry.IsQuantified)
                {
                    Emit(new VariableGet(entry.QuantificationResult));
                    Emit(new BranchIfTrue(continueLabel));
                }

                Emit(new CursorMove(cursor));

                // Outer tables route exhaustion to SKIP so an empty match can still produce a row;
                // other tables go straight to the enclosing loop.
                var scancomplete = entry.ScanComplete ?? continueLabel;

                Emit(new BranchIfFalse(scancomplete));

                // Leaving the index range ends the scan rather than skipping one row, because
                // later rows in index order are also out of range.
                if (entry.BoundaryCondition != null)
                {
                    EmitComment($"R4198-18: [{entry.Table.Name}] boundary condition: {entry.BoundaryCondition.ToSQL()}");
                    EmitCondition(entry.BoundaryCondition);
                    Emit(new BranchIfFalse(scancomplete));
                }

                if (entry.ApplicableConditions != null)
                {
                    EmitComment($"R4198-24: [{entry.Table.Name}] applicable conditions: {entry.ApplicableConditions.ToSQL()}");
                    EmitCondition(entry.ApplicableConditions);
                    // A failing row moves to the next row when this level loops; for a unique
                    // lookup it is treated like exhaustion.
                    if (entry.ContinueLabel != null)
                    {
                        Emit(new BranchIfFalse(entry.ContinueLabel));
                    }
                    else
                    {
                        Emit(new BranchIfFalse(scancomplete));
                    }
                }

                EmitCounterIncrement(entry.CounterVariable);
                if (entry.IsQuantified) EmitCounterIncrement(entry.QuantificationResult);

                // The SKIP block is placed out of line and jumped over on the normal path.
                if (entry.ScanComplete != null)
                {
                    var label = CreateStatementLabel("afterscan", i);

                    Emit(new Jump(label));

                    EmitComment($"M4199-03: [{entry.Table.Name}] scan complete ...");

                    SetLabel(entry.ScanComplete);
                    // If the counter is still 0, no row matched, so the cursor is cleared and
                    // execution falls into the body with a null row; otherwise the scan returns to
                    // the enclosing loop.
                    if (entry.CounterVariable is IVariable variable)
                    {
                        Emit(new VariableGet(variable));
                        Emit(new LoadInt32(0));
                        Emit(new BinaryOperation(new CompareEqualityOperator(), variable.DataType));
                        Emit(new BranchIfFalse(continueLabel));
                        Emit(new CursorClear(cursor));
                    }
                    SetLabel(label);
                }
            }

            {
                // Conditions that cannot be tied to a single table are checked after all levels
                // are positioned.
                if (IterationPlan.RemainingConditions is AllCondition condition and { IsEmpty: false })
                {
                    EmitComment($"R4199-10: remaining condition: {condition.ToSQL()}");
                    EmitCondition(condition);

                    // With no tables there is no loop to continue, so a false result simply ends
                    // the iteration.
                    if (0 < this.Count)
                    {
                        ContinueLoopIfFalse();
                    }
                    else
                    {
                        Emit(new BranchIfFalse(EndOfIteration));
                    }
                }
            }
        }

        protected virtual void ApplySorting(Plans.Sorting sorting) => throw new InvalidOperationException($"sorting not supported by [{this.GetType().Name}].");

        /// <summary>
        /// Collects the boundary relations of the pivot's search arguments in order and stops after
        /// the first bound argument. It returns null when none were produced, which keeps Header
        /// from emitting a check.
        /// </summary>
        protected AllCondition GenerateBoundaryCondition(Iteration entry)
        {
            AllCondition boundary = new();
            foreach (var argument in entry.Pivot.SearchArguments)
            {
                if (argument.BoundaryCondition is Bucket bucket)
                {
                    boundary.AddRelation(bucket);
                }
                else
                {
                    Common.Log.Warning("W4199-11: pivot search argument {0} did not yield a boundary condition.", argument);
                }

                if (argument.Kind is BoundArgument) break;
            }

            boundary = boundary.Relations.Any() ? boundary : null;
            return boundary;
        }

        /// <summary>
        /// Searches backward from entry j-1 for the nearest continue label; for j = 0 or no label
        /// found it returns null.
        /// </summary>
        private Label GetPreviousContinueLabel(int j)
        {
            Label result = null;
            if (j > 0)
            {
                for (var i = j - 1; i >= 0 && result == null; --i)
                {
                    result = this.Iterations[i].ContinueLabel;
                }
            }

            return result;
        }

        protected void ContinueLoop()
        {
            this.Emit(new Jump(this.ContinueLabel));
        }

        protected void ContinueLoopIfFalse()
        {
            this.Emit(new BranchIfFalse(this.ContinueLabel));
        }

        /// <summary>
        /// Returns the first iteration whose table carries the given action and throws when no
        /// entry matches.
        /// </summary>
        protected Iteration GetActionIteration(TableAction action)
        {
            for (var i = 0; i < this.Count; ++i)
            {
                var iteration = this.Iterations[i];
                if (iteration.Table.Action == action) return iteration;
            }

            throw new InvalidOperationException();
        }

        /// <summary>
        /// An outer table is scanned only if every outer table it depends on has a selected row;
        /// otherwise it goes straight to its SKIP handling.
        /// </summary>
        private void EmitOuterDependencyCheck(int j, Iteration entry)
        {
            if (entry.IsOuter)
            {
                Check(entry.ScanComplete != null);

                var tablestobechecked = new HashSet<ITableAlias>(entry.Table.DependOnTables.Where(t => t.IsOuter));
                EmitComment($"R4200-09: table [{entry.Table.Name}] depenencies: " + tablestobechecked.ToSeparatorList());

                var dependencies = this.Iterations.Take(j).Where(e => tablestobechecked.Contains(e.Table)).ToList();
                // Each dependency must belong to an earlier level, because later cursors are not
                // yet positioned here.
                Check(dependencies.Count() == tablestobechecked.Count);

                // The constant 1 seeds an AND chain; depending on outer tables A and B gives 1 AND
                // A.selected AND B.selected.
                this.Emit(new LoadInt32(1));
                foreach (var dependency in dependencies)
                {
                    this.Emit(new CursorGetProperty(dependency.Cursor, CursorProperty.IsSelected));
                    this.Emit(new BinaryOperation(new LogicalANDOperator(), DataTypeFactory.BIT));
                }

                this.Emit(new BranchIfFalse(entry.ScanComplete));
            }
        }

        private void EmitCounterInitialize(IVariable variable)
        {
            if (variable != null)
            {
                EmitComment($"U4199-02: initialize counter variable {variable.Name}:");
                Emit(new VariableWrite(variable, 0));
            }
        }

        private void EmitCounterIncrement(IVariable variable)
        {
            if (variable != null) Emit(new VariableIncrement(variable));
        }

        /// <summary>
        /// Writes the pivot values into the cursor's search fields for the index columns, pairing
        /// them by position. With a three-column index and two values, only the first two columns
        /// are set.
        /// </summary>
        private void EmitSearchRecord(Iteration entry)
        {
            int j;
            var cursor = entry.Cursor;

            if (entry.Pivot is IPivot pivot)
            {
                var columns = pivot.Table.Table.GetColumns(pivot.Index.Columns).ToArray();
                var values = pivot.Values.ToArray();

                var count = Math.Min(columns.Length, values.Length);
                for (j = 0; j < count; ++j)
                {
                    Emit(values[j]);
                    Emit(new CursorSetField(cursor, columns[j], CursorDataClass.Search));
                }
            }
        }

        private void EmitContinueLabel(Iteration entry)
        {
            if (entry.ContinueLabel != null) SetLabel(entry.ContinueLabel);
        }

        /// <summary>
        /// A condition that depends on no table is tested once before any cursor moves, and when it
        /// fails the whole iteration is skipped.
        /// </summary>
        private void EmitConditionBeforeHeader()
        {
            if (this.IterationPlan.BeforeCondition is AllCondition condition)
            {
                EmitComment($"U4200-07: condition before: {condition.ToSQL()}");

                EmitCondition(condition);

                Emit(new BranchIfFalse(EndOfIteration));
            }
        }
    }
}
