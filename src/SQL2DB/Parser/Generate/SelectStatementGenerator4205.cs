/*
 * Compiles a SELECT statement's query plan into emitted operations by building one stage for each
 * plan step, from the nested iteration out through aggregation, sorting and spooling. The stages
 * are built lazily and linked in both directions, and each stage that is not last writes its
 * records into the spooler of the stage after it, which reads them back in its own loop. Generate
 * creates spoolers and initializes aggregates before any stage is emitted, and closes the spoolers
 * after the last stage. While a stage is emitted, the context's bucket map points at that stage's
 * spooler columns or at the group variables, so expressions read the right source. The map is
 * cleared after each stage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SQL2DB.Language;
using SQL2DB.Language.Abstract;
using SQL2DB.Language.DQL;
using SQL2DB.Language.Queries;
using SQL2DB.Language.Statements.Abstract;
using SQL2DB.LogicalSchema;
using SQL2DB.Op;
using SQL2DB.Op.Errors;
using SQL2DB.Op.Flow;
using SQL2DB.Op.Load;
using SQL2DB.Op.Record;
using SQL2DB.Op.RowState;
using SQL2DB.Op.Spooler;
using SQL2DB.Op.Variables;
using SQL2DB.Parser.Generate.Abstract;
using SQL2DB.PhysicalSchema;
using SQL2DB.QueryPlanning.Plans;
using static SQL2DB.Extensions.ISQLRewriteElementExtensions;
using static SQL2DB.Language.BucketOperations;
using static SQL2DB.Language.ValueListExtensions;

namespace SQL2DB.Parser.Generate;

using Common;

// ReSharper disable once InconsistentNaming
internal class SelectStatementGenerator4205 : DataStatementGenerator
{
    /// <summary>
    /// Built on first use from the query plan, ordered from the first step executed to the last.
    /// </summary>
    private readonly Lazy<Stage[]> _stages;

    /// <summary>
    /// One variable per grouping bucket, holding the key of the group being accumulated.
    /// </summary>
    private readonly Lazy<GroupVariableMap> _groupvars;

    /// <summary>
    /// Only an aggregating stage has an EndOfScan label. When the first stage has one, the end of
    /// the underlying scan goes there so the last group can still be flushed; otherwise the base
    /// target is kept.
    /// </summary>
    protected override Label EndOfIteration => Stages.First().EndOfScan ?? base.EndOfIteration;

    protected Label FinalLabel
    {
        get;
        private set; 
    }

    protected GroupVariableMap GroupVariables
    {
        get => _groupvars.Value;
    }

    protected bool HasGroupVariables => 0 < GroupVariables.Count;

    protected Stage[] Stages => _stages.Value;

    /// <summary>
    /// Walks the plan backwards from its final step through PreviousStep and inserts each new stage
    /// at the front, so a plan Sorting ← Aggregation ← NestedIteration yields [Iteration,
    /// Aggregation, Sorting]. Each stage is linked to the one that was at the front before it. Only
    /// the final stage is marked last and given the row-count limit.
    /// </summary>
    private List<Stage> ValidateStages()
    {
        List<Stage> stages = [];

        QueryPlanning.Plan? plan = QueryPlan;

        do
        {
            Stage stage;

            // ReSharper disable once VariableHidesOuterVariable
            switch (plan)
            {
                case NestedIteration iteration:
                    // An aggregation stage always accumulates, but an iteration stage does so only
                    // in the case tested here. That case also gives it an EndOfScan label and a
                    // HasRows flag.
                    stage = new IterationStage(this, iteration)
                    {
                        IsAggregating = Statement.IsAggregate && GroupPlan == null
                    };
                    break;

                case Aggregation aggregation:
                    stage = new AggregationStage(this, aggregation)
                    {
                        IsAggregating = true
                    };
                    break;

                case Sorting sorting:
                    stage = new SortingStage(this, sorting);
                    break;

                case Spooling spooling:
                    stage = new SpoolingStage(this, spooling);
                    break;

                default:
                    throw new NotSupportedException
                    (
                        $"E4209-03: plan [{plan}] was not supported."
                    );
            }

            stage.StartLabel = CreateStatementLabel(stage.Name + "_Start");
            // IterationStage has already copied the generator's stop label, so `??` keeps it.
            // Spooler stages get a fresh label such as "SORTING_Stop".
            stage.StopLabel = stage.StopLabel ?? CreateStatementLabel(stage.Name + "_Stop");

            // The current front of the list was built in the previous pass and runs right after
            // this stage.
            if (stages.FirstOrDefault() is { } next)
            {
                stage.NextStage = next;
                next.PreviousStage = stage;
            }

            stages.Insert(0, stage);

            plan = plan.PreviousStep;
        }
        while (plan != null);

        if (stages.Last() is { } last)
        {
            last.IsLastStage = true;
            last.HasRowCountLimit = Statement.RowCountLimit != null;
        }

        return stages;
    }

    /// <summary>
    /// Gives the values a stage produces. An aggregation stage also carries the ordering values, so
    /// a following sorting stage can find its ORDER BY expressions among the fields it reads back.
    /// </summary>
    private ValueList ValidateStageValues(Stage stage)
    {
        return stage switch
        {
            IterationStage      => IterationValues,
            AggregationStage    => Statement.Values.CombineWith(Statement.OrderingValues),
            SortingStage        => Statement.Values,
            SpoolingStage spool => spool.Spooling.Values ?? Statement.Values,
            _                   => throw new NotImplementedException($"R4209-04: TODO: stage-values for [{stage}].")
        };
    }

    /// <summary>
    /// Computes the sort keys for a stage's spooler, each resolved to a field position in the
    /// previous stage's values, because that is the layout the spooler stores. Aggregation sorts
    /// ascending on every grouping bucket so the rows of one group arrive adjacent, which the
    /// group-change comparison in the aggregation loop depends on. Sorting uses the ORDER BY
    /// expressions and their directions. Other stages yield no keys.
    /// </summary>
    private IEnumerable<SortColumn> ValidateOrderingColumns(Stage stage)
    {
        // ReSharper disable once VariableHidesOuterVariable
        switch (stage)
        {
            case AggregationStage aggregating:
            {
                foreach (var column in aggregating.Aggregation.Grouping)
                {
                    yield return new SortColumn
                    (
                        column,
                        SortOrder.Ascending,
                        BucketOperations.FindFieldId(stage.PreviousStage!.Values, column, true)
                    );
                }

                break;
            }

            case SortingStage sorting:
            {
                foreach (var order in sorting.Sorting.Ordering)
                {
                    yield return new SortColumn
                    (
                        order.Expression,
                        order.Order,
                        BucketOperations.FindFieldId(stage.PreviousStage!.Values, order.Expression, true)
                    );
                }

                break;
            }
        }
    }

    /// <summary>
    /// Numbers the grouping buckets across all stages in order, and only aggregation stages
    /// contribute any. GROUP BY a, b gives two GROUPVAR variables with indexes 0 and 1.
    /// </summary>
    private GroupVariableMap ValidateGroupVariables()
    {
        var result = new GroupVariableMap();
        var index = 0;

        IVariable variable;
        GroupVariable groupvar;

        foreach (var bucket in Stages.SelectMany(s => s.GroupingValues))
        {
            variable = AllocateVariable(bucket.GetDataType(), "GROUPVAR");
            groupvar = new GroupVariable(index++, bucket, variable);
            result.Add(groupvar);
        }

        return result;
    }

    public SelectStatementGenerator4205(StatementContext context, DataStatement statement) : base
    (
        context,
        statement
    )
    {
        // Deferred so that plan and statement are read only on first use. Group variables read
        // Stages and so are resolved after the stages.
        _stages = new(() => ValidateStages().ToArray());
        _groupvars = new(ValidateGroupVariables);
        return;
    }

    public override void Generate()
    {
        EmitComment($"\nStatement: {Statement.ToSQL()}\n");

        EmitComment($"\nQueryPlan:\n{QueryPlan.ToDebugString()}");

        if (Statement.IsAggregate)
        {
            EmitComment
            (
                $"\nAggregates:\n{BucketOperations.ToDebugListing(Statement.Aggregates.Select(e => e.Function))}"
            );
        }

        // Spoolers must exist before any stage writes into them. They are released only after the
        // last stage has been emitted.
        AllocateCursors();

        foreach (var stage in Stages)
        {
            EmitStage(stage);
        }

        ReleaseCursors();
    }

    protected override void AllocateCursors()
    {
        base.AllocateCursors();

        FinalLabel = CreateStatementLabel("Done");

        // Each spooler is laid out like the previous stage's values, with that previous stage's
        // rows as input, sorted by this stage's ordering.
        foreach (var stage in Stages.OfType<SpoolerStage>())
        {
            stage.Spooler = new SpoolerCreate(stage.PreviousStage!.Values, stage.Ordering);
            Emit(stage.Spooler);
        }

        // Initial aggregate values are set here once; the aggregation loop reinitializes them
        // whenever a new group starts.
        foreach (var aggregate in Statement.Aggregates)
        {
            aggregate.EmitInitialization(Context);
        }
    }

    protected override void ReleaseCursors()
    {
        // Closes the spoolers before the base class releases its own cursors.
        foreach (var stage in Stages.OfType<SpoolerStage>())
        {
            Emit(new SpoolerClose(stage.Spooler!));
        }

        base.ReleaseCursors();
    }

    /// <summary>
    /// Sorts the spooled rows if the spooler is ordered, opens it and starts a loop that reads one
    /// row per pass. When Move finds no further row, an aggregating stage branches to EndOfScan to
    /// flush its last group and other stages leave through StopLabel. EmitStage later jumps back to
    /// LoopLabel.
    /// </summary>
    private void EmitSpoolerHeader(SpoolerStage stage)
    {
        var spooler = stage.Spooler!;

        stage.LoopLabel = CreateStatementLabel(stage.Name + "_Loop");

        if (spooler.IsOrdered)
        {
            Emit(new SpoolerSort(spooler));
        }

        Emit(new SpoolerOpen(spooler));
        SetLabel(stage.LoopLabel);

        Emit(new SpoolerMove(spooler));
        Emit(new BranchIfFalse(stage.EndOfScan ?? stage.StopLabel));
    }

    private void EmitRecordHeader(Stage stage)
    {
        stage.RSHeader = new RecordSetHeader(stage.Values, stage.IsLastStage);
        Emit(stage.RSHeader);
    }

    /// <summary>
    /// The order matters. Counters and result variables are reset before the row loop is opened by
    /// Header or by the spooler header. The row count increment and the limit branch come after it
    /// so that they run once per row.
    /// </summary>
    private void EmitStageHeader(Stage stage)
    {
        if (stage.HasRowCount)
        {
            Emit(new RowCountReset());
        }

        if (stage.HasRowCountLimit)
        {
            Emit(Statement.RowCountLimit!);
            Emit(new RowCountSetLimit());
        }

        if (stage.HasRows != null)
        {
            EmitVariableSet(stage.HasRows, 0);
        }

        if (stage.IsQuantified)
        {
            EmitVariableSet(Statement.QuantificationResult!, 0);
        }

        if (stage.IsSingleValue)
        {
            // The scalar result starts as NULL, so it stays NULL when the subquery finds no row.
            Statement.ExpressionResult = AllocateVariable
            (
                stage.Values.First().GetDataType(),
                "Expression"
            );

            Emit(new LoadNull());
            Emit(new VariableSet(Statement.ExpressionResult));
        }

        if (stage.HasRecordSet)
        {
            EmitRecordHeader(stage);
        }

        switch (stage)
        {
            case IterationStage:
                Header();
                break;

            case SpoolerStage spool:
                EmitSpoolerHeader(spool);
                // From here on, bucket references resolve to columns of this spooler's current
                // row.
                Context.SetBucketMap(new SpoolerBucketMap(spool.Spooler!));
                break;

            default:
                throw new NotSupportedException($"R4210-02: stage [{stage}] was not supported.");
        }

        if (stage.HasRowCount)
        {
            Emit(new RowCountIncrement());
        }

        if (stage.HasRowCountLimit)
        {
            Emit(new RowCountBranch(stage.StopLabel!));
        }
    }

    /// <summary>
    /// The last stage writes to the result set, and any other stage writes to the spooler of the
    /// stage after it. An intermediate stage followed by anything other than a spooler stage is
    /// rejected.
    /// </summary>
    private void EmitStageRecord(Stage stage)
    {
        if (stage.IsLastStage)
        {
            Emit(new RecordOutput(stage.RSHeader!));
            return;
        }

        if (stage.NextStage is SpoolerStage spooler)
        {
            Emit(new SpoolerOutput(spooler.Spooler!));
            return;
        }

        throw new InvalidOperationException();
    }

    protected virtual void EmitStageDefaultAction(Stage stage)
    {
        EmitRecord(stage.Values);
        EmitStageRecord(stage);
    }

    /// <summary>
    /// For assignments and expression subqueries the last stage consumes the row itself instead of
    /// outputting a record.
    /// </summary>
    protected virtual void EmitLastStageAction(Stage stage)
    {
        Check(stage.IsLastStage);

        if (Statement.IsAssignment)
        {
            EmitAssignments(stage.Values);
            return;
        }

        if (Statement.IsExpression)
        {
            if (Statement.IsQuantified)
            {
                EmitComment($"-- quantified subquery: {Statement.ToSQL()}");
                // Records that a row qualified. No loop-back is emitted for a quantified stage, so
                // the stage ends after this row.
                EmitVariableSet(Statement.QuantificationResult!, 1);
                return;
            }

            if (Statement.IsAggregate)
            {
                EmitComment($"-- subquery aggregate: {Statement.ToSQL()}");
                // Nothing is stored here, because EmitStage pushes the accumulated aggregate value
                // after the loop.
                return;
            }

            EmitComment($"-- subquery expression: {Statement.ToSQL()}");

            // HasRows is already 1 if an earlier row set the result, so a second row raises
            // E_MORE_THAN_ONE_RECORD.
            EmitVariableGet(stage.HasRows!);
            Emit(new RaiseErrorIfTrue(DB_STATUS.E_MORE_THAN_ONE_RECORD));

            Emit(stage.Values.First());
            Emit(new VariableSet(Statement.ExpressionResult!));

            EmitVariableSet(stage.HasRows!, 1);
            return;
        }

        EmitStageDefaultAction(stage);
    }

    private void EmitStageAction(Stage stage)
    {
        if (stage.IsLastStage)
        {
            EmitLastStageAction(stage);
        }
        else
        {
            EmitStageDefaultAction(stage);
        }
    }

    /// <summary>
    /// Runs inside the row loop. It compares the saved group variables with the current row,
    /// outputs the finished group and then opens a new one. HasRows tells whether a group is open,
    /// and CursorState tells whether the scan is still live. For keys 1,1,2, row one jumps to First
    /// and opens group 1, and row two matches and accumulates. Row three differs, so group 1 is
    /// flushed and group 2 opened. At EndOfScan group 2 is flushed and control leaves through
    /// StopLabel.
    /// </summary>
    private void EmitAggregationLoop(Stage stage)
    {
        IBucketMap? previous = null;
        var restore = false;

        EmitComment($"U4210-03: statement [{Statement}] aggregation loop:");

        Check(stage.IsAggregating);

        Check(stage.HasRows != null);

        var doflush = CreateStatementLabel(stage.Name + "_Flush");
        var docontinue = CreateStatementLabel(stage.Name + "_Continue");
        var notended = CreateStatementLabel(stage.Name + "_NotEof");
        var first = CreateStatementLabel(stage.Name + "_First");

        // Any row that reaches this point comes from a live scan.
        EmitVariableSet(stage.CursorState, 1);

        // With no group open yet, the first row skips comparison and flushing.
        EmitVariableGet(stage.HasRows!);
        Emit(new BranchIfFalse(first));

        Emit(new Jump(notended));

        // This block is reached only when the scan branches to EndOfScan, because the jump just
        // above skips it for ordinary rows.
        SetLabel(stage.EndOfScan);

        EmitVariableSet(stage.CursorState, 0);

        // A grouped query with no rows outputs nothing. Without group variables the flush still
        // runs, so an aggregate over empty input yields one row.
        if (HasGroupVariables)
        {
            EmitVariableGet(stage.HasRows!);
            Emit(new BranchIfFalse(stage.StopLabel!));
        }

        Emit(new Jump(doflush));

        SetLabel(notended);

        if (HasGroupVariables)
        {
            EmitComment($"U4210-09: compare group variables:");

            foreach (var groupvar in GroupVariables)
            {
                var skip = CreateStatementLabel(stage.Name + "_SKIP_" + groupvar.Index);

                // Any key that differs means the open group is complete.
                EmitVariableCompareEqual(groupvar.Variable, groupvar.Value);
                Emit(new BranchIfFalse(doflush));
            }
        }

        Emit(new Jump(docontinue));

        SetLabel(doflush);

        // For an aggregating last stage, rows are counted here, once per flushed group.
        if (stage.IsLastStage)
        {
            Emit(new RowCountIncrement());
        }

        // The current row may already belong to the next group, so the grouping buckets are
        // redirected to the saved keys while the group's record is built. An iteration stage keeps
        // the current map.
        if (stage is not IterationStage)
        {
            previous = Context.SetBucketMap(GroupVariables);
            restore = true;
        }

        EmitStageAction(stage);

        if (restore)
        {
            Context.SetBucketMap(previous);
        }

        // CursorState is 0 only after EndOfScan, so control leaves after the final flush;
        // otherwise the current row starts the next group.
        Emit(new VariableGet(stage.CursorState));
        Emit(new BranchIfFalse(stage.StopLabel!));

        SetLabel(first);

        if (HasGroupVariables)
        {
            EmitComment($"U4210-08: update group variables ...");

            // Saves the current row's keys as the new group's identity.
            foreach (var groupvar in GroupVariables)
            {
                Emit(groupvar.Value);
                Emit(new VariableSet(groupvar.Variable));
            }
        }

        EmitComment($"U4210-07: clear aggregates ...");

        // Resets the aggregates so that the new group starts from the initial values.
        foreach (var aggregate in Statement.Aggregates)
        {
            aggregate.EmitInitialization(Context);
        }

        SetLabel(docontinue);

        EmitComment($"U4211-06: compute aggregates:\n{BucketOperations.ToDebugListing(Statement.Aggregates.Select(e => e.Function))}");

        foreach (var aggregate in Statement.Aggregates)
        {
            aggregate.Emit(Context);
        }

        // A group is now open, which the next row and EndOfScan both test.
        EmitVariableSet(stage.HasRows!, 1);
    }

    /// <summary>
    /// Emits the stage's start label, header, body and closing. The bucket map is then cleared so
    /// the next stage does not resolve buckets through this stage's spooler or group map.
    /// </summary>
    private void EmitStage(Stage stage)
    {
        EmitComment(stage.Name);
        EmitComment(BucketOperations.ToDebugListing(stage.Values));

        SetLabel(stage.StartLabel);
        EmitStageHeader(stage);

        if (stage.IsAggregating)
        {
            EmitAggregationLoop(stage);
        }
        else
        {
            EmitStageAction(stage);
        }

        Context.SetBucketMap(null);

        // A quantified stage gets no loop-back, so flow falls through to its StopLabel after the
        // first processed row.
        if (stage.IsQuantified)
        {
            SetLabel(stage.StopLabel);
        }
        else
        if (stage is IterationStage iteration)
        {
            if (ContinueLabel != StopLabel)
            {
                ContinueLoop();
            }

            SetLabel(StopLabel);
        }
        else
        if (stage is SpoolerStage spooler)
        {
            // Returns to the spooler loop to read the next row. When Move fails, the loop exits to
            // StopLabel, which is placed right after this jump.
            Emit(new Jump(spooler.LoopLabel!));
            SetLabel(stage.StopLabel);
        }

        if (stage.RSHeader != null)
        {
            Emit(new RecordSetComplete());

            if (stage.IsLastStage)
            {
                Emit(new RowCountComplete());
            }
        }

        // An expression subquery pushes its value for the enclosing expression. That value is the
        // quantification flag, the accumulated aggregate or the stored scalar.
        if (stage.IsExpression)
        {
            EmitComment("-- E4216-04: expression result: ");

            if (stage.IsQuantified)
            {
                EmitVariableGet(Statement.QuantificationResult!);
                return;
            }

            if (stage.IsAggregating)
            {
                Emit(stage.Values.First());
                return;
            }

            EmitVariableGet(Statement.ExpressionResult!);
        }
    }

    /// <summary>
    /// Holds per-stage state shared by validation and emission. Most flags derive from the
    /// last-stage flag and the parent's statement. Variables and labels are allocated lazily, the
    /// first time emission asks for them.
    /// </summary>
    protected abstract class Stage
    {
        public IVariable CursorState => _cursorstate.Value;

        public virtual IEnumerable<Bucket> GroupingValues
        {
            get { yield break; }
        }

        public Label? EndOfScan => _endofscan.Value;

        public bool HasRecordSet => GetHasRecordSet();

        /// <summary>
        /// Counting happens only in a plain final output stage. Aggregating final stages count in
        /// the aggregation flush instead.
        /// </summary>
        public bool HasRowCount => IsLastStage && !IsAggregating && !IsExpression;

        public bool HasRowCountLimit { get; set; }

        public IVariable? HasRows => _hasrows.Value;

        public bool IsLastStage { get; set; }

        public bool IsAggregating { get; set; }

        public bool IsQuantified => IsLastStage && Parent.Statement.IsQuantified == true;

        public bool IsExpression => IsLastStage && Parent.Statement.IsExpression;

        /// <summary>
        /// A scalar subquery result that is neither quantified nor aggregated. It is stored through
        /// ExpressionResult and checked for duplicate rows.
        /// </summary>
        public bool IsSingleValue => IsExpression && !IsQuantified && !IsAggregating;

        /// <summary>
        /// "SortingStage" becomes "SORTING", which is used as the prefix of the stage's labels.
        /// </summary>
        public string Name => GetType().Name.TrimSuffix("Stage").ToUpper();

        public Stage? NextStage { get; set; }

        public SelectStatementGenerator4205 Parent { get; }

        public Stage? PreviousStage { get; set; }

        public RecordSetHeader? RSHeader { get; set; }

        public Label? StartLabel { get; set; }

        public Label? StopLabel { get; set; }

        public IEnumerable<Bucket> Values => _values.Value;

        private readonly Lazy<Bucket[]> _values;

        private readonly Lazy<IVariable?> _hasrows;

        private readonly Lazy<IVariable> _cursorstate;

        private readonly Lazy<Label?> _endofscan;

        public Stage(SelectStatementGenerator4205 parent)
        {
            Parent = parent;
            _values = new(() => Parent.ValidateStageValues(this).ToArray());
            _hasrows = new(ValidateHasRows);
            _cursorstate = new(() => Parent.AllocateBitVariable("CursorState"));
            // Only aggregating stages get an end-of-scan target, such as "AGGREGATION_EndOfScan".
            _endofscan = new(() => IsAggregating ? Parent.CreateStatementLabel(Name + "_EndOfScan") : null);
            return;
        }

        public override string ToString()
        {
            return GetType().Name;
        }

        /// <summary>
        /// HasRows is needed only by the aggregation loop and by the single-value duplicate check.
        /// </summary>
        private IVariable? ValidateHasRows()
        {
            IVariable? result = null;

            if (IsAggregating || IsSingleValue)
            {
                result = Parent.AllocateBitVariable("HasRows");
            }

            return result;
        }

        private bool GetHasRecordSet()
        {
            bool result;

            var statement = Parent.Statement;

            // Intermediate stages always build a record for the next spooler; the last stage does
            // so only for a plain SELECT that neither assigns, yields an expression nor feeds an
            // INSERT.
            if (IsLastStage)
            {
                result = statement is SelectStatement && Parent is not InsertSelectStatementGenerator &&
                    !Parent.Statement.IsAssignment &&
                    !Parent.Statement.IsExpression
                ;
            }
            else
            {
                result = true;
            }

            return result;
        }
    }

    /// <summary>
    /// Reads back the rows spooled by the previous stage. Spooler is set in AllocateCursors and
    /// LoopLabel in EmitSpoolerHeader, so both are null before those run.
    /// </summary>
    protected abstract class SpoolerStage : Stage
    {
        public Label? LoopLabel { get; set; }

        public SortColumn[] Ordering => _ordering.Value;

        public SpoolerCreate? Spooler { get; set; }

        private readonly Lazy<SortColumn[]> _ordering;

        protected SpoolerStage(SelectStatementGenerator4205 parent) : base(parent)
        {
            _ordering = new(() => Parent.ValidateOrderingColumns(this).ToArray());
        }
    }

    /// <summary>
    /// Uses the generator's stop label, so leaving the iteration and leaving this stage share one
    /// target.
    /// </summary>
    private class IterationStage : Stage
    {
        public NestedIteration Iteration { get; }

        public IterationStage(SelectStatementGenerator4205 parent, NestedIteration iteration) : base(parent)
        {
            Iteration = iteration;
            StopLabel = parent.StopLabel;
        }
    }

    /// <summary>
    /// Its grouping buckets supply both the spooler's sort keys and the group variables.
    /// </summary>
    private class AggregationStage(SelectStatementGenerator4205 parent, Aggregation aggregation) : 
        SpoolerStage(parent)
    {
        public Aggregation Aggregation { get; } = aggregation;

        public override IEnumerable<Bucket> GroupingValues => Aggregation.Grouping;
    }

    private class SortingStage(SelectStatementGenerator4205 parent, Sorting sorting) : 
        SpoolerStage(parent)
    {
        public Sorting Sorting { get; } = sorting;
    }

    protected class SpoolingStage(SelectStatementGenerator4205 parent, Spooling spooling) : 
        SpoolerStage(parent)
    {
        public Spooling Spooling { get; } = spooling;
    }

    /// <summary>
    /// Resolves a bucket to a column of the spooler's current row by its position in the spooler's
    /// fields. Columns are numbered from 1, so with fields [x, y] the bucket y maps to column 2. A
    /// bucket that is not found is logged and returned unchanged.
    /// </summary>
    private class SpoolerBucketMap(SpoolerCreate spooler) : IBucketMap
    {
        public Bucket[] Buckets => Spooler.Fields;

        public SpoolerCreate Spooler { get; } = spooler;

        public Bucket TryGetReplacement(Bucket argument)
        {
            var index = GetBucketIndex(argument);

            if (index >= 0)
            {
                argument = new SpoolerColumn(Spooler, 1 + index);
            }
            else
            {
                Log.Restraint
                (
                    "R4238-01: spooler [{0}] bucket [{1}] was not mapped.\n",
                    Spooler,
                    argument
                );
            }

            return argument;
        }

        private int GetBucketIndex(Bucket argument)
        {
            var index = -1;

            for (var cursor = 0; cursor < Buckets.Length; cursor++)
            {
                // ReSharper disable once UseSpanEqualsMethod
                if (Buckets[cursor] == argument)
                {
                    index = cursor;
                    break;
                }
            }

            return index;
        }
    }

    protected class GroupVariable(int index, Bucket value, IVariable variable)
    {
        public IDataType? DataType => Variable.DataType;

        public int Index { get; } = index;

        public Bucket Value { get; } = value;

        public IVariable Variable { get; } = variable;
    }

    /// <summary>
    /// Replaces a bucket equal to a grouping value with a reference to that value's group variable,
    /// and the first match wins. The cast requires each group variable to be a Procedures.Variable.
    /// </summary>
    protected class GroupVariableMap : List<GroupVariable>, IBucketMap
    {
        public Bucket TryGetReplacement(Bucket argument)
        {
            var result = argument;
            var groupvar = this.Where(g => g.Value == argument).FirstOrDefault();

            if (groupvar != null)
            {
                result = new SQL2DB.Language.Procedures.VariableReference
                (
                    (SQL2DB.Language.Procedures.Variable)groupvar.Variable
                );
            }

            return result;
        }
    }
}
