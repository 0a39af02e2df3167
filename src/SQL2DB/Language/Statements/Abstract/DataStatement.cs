/*
 * Base of statements over relational data, built in two phases. While parsing, callers register
 * tables, sources, sub-queries, conditions, ordering, grouping and aggregates. Validate then
 * stores the resolution context as ProcedureRC, which marks the statement as validated and freezes
 * most registration methods. The full table and source lists, the included sub-queries, the
 * ordering values and the query plan are Lazy and computed on first read, so they must be read
 * only after Validate and reflect the state at that moment. GetColumn and GetAlias resolve names
 * against the registered tables and fall back to ParentRC, and AllocateVariables reserves runtime
 * variables for the plan, sub-queries, quantification and aggregates.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Common;
using SQL2DB.Diagnostics;
using SQL2DB.LogicalSchema;
using SQL2DB.Language;
using SQL2DB.Language.Abstract;
using SQL2DB.Language.Statements;
using SQL2DB.Exceptions;
using SQL2DB.Language.DQL;
using SQL2DB.Parser.Generate;
using SQL2DB.PhysicalSchema;
using SQL2DB.Language.Relations.Abstract;
using SQL2DB.Language.Queries;
using SQL2DB.Language.Queries.Conditions;
using SQL2DB.QueryPlanning;
using SQL2DB.Factory;
using SQL2DB.Extensions;
using SQL2DB.Language.Queries.Sources;

namespace SQL2DB.Language.Statements.Abstract
{
	/// <summary>
    /// Abstract base class implementation for all statements
    /// dealing with relational data.
    /// </summary>
	internal abstract class DataStatement : Statement, SQL2DB.LogicalSchema.IStatement, IParentResolutionContext, ISQLAliasResolutionContext
	{
		/// <summary>
        /// Represents the bound state of a statement regarding any
        /// aggregate functions included therein.
        /// </summary>
        private enum Aggregation
		{
			/// <summary>
			/// The state stays undefined until the first SetAggregate call, after which it cannot
			/// change.
			/// </summary>
			undefined,
			noaggregate,
			aggregate
		};

		/// <summary>
		/// Table the statement writes to; it also breaks ties when a column name matches in several
		/// tables.
		/// </summary>
		ITableAlias _affectedtable;

		Aggregation _astate;

		public ITableAlias AffectedTable
		{
			get { return _affectedtable; }
		}

		public IEnumerable<Aggregate> Aggregates
		{
			get { return _aggregates; }
		}

        public IEnumerable<ITableAlias> AllTables
        {
			// Union removes duplicates, so an alias reachable both directly and through a source
			// is listed once.
			get { return Tables.Union(Sources.SelectMany(s => s.Tables)); }
		}

		public string Name
		{
			get { return "(" + GetType().Name + ")"; }
		}

		public ValueList Values { get; set; }

		/// <summary>
		/// Created in the constructor and never replaced, so Condition is never null.
		/// </summary>
		readonly AllCondition _condition;

		/// <summary>
		/// Sub-queries as registered before validation; IncludedSubQueries is instead derived from
		/// the condition.
		/// </summary>
		readonly List<ISubQueryStatement> _givensubqueries;

		readonly Lazy<ISubQueryStatement[]> _includedsubqueries;

        public IEnumerable<ISubQueryStatement> IncludedSubQueries
        {
            get { return _includedsubqueries.Value; }
        }

		readonly Lazy<QueryPlanning.Plan> _queryplan;

		/// <summary>
		/// Tables registered directly; name resolution in GetColumn and GetAlias searches only this
		/// list.
		/// </summary>
		readonly List<ITableAlias> _giventables;

		readonly Lazy<ITableAlias[]> _tables;

		public IEnumerable<ITableSource> Sources
	    {
	        get { return _sources.Value; }
	    }

        public IEnumerable<ITableAlias> Tables
        {
            get { return _tables.Value; }
        }

		readonly List<ITableSource> _givensources;

		readonly Lazy<ITableSource[]> _sources;

		readonly Lazy<ValueList> _orderingvalues;

		public AllCondition Condition
		{
			get { return _condition; }
		}

		public GroupingExpression Grouping { get; private set; }

		public ValueList OrderingValues
		{
			get { return _orderingvalues.Value; }
		}

		public OrderingExpression Ordering { get; private set; }

		public IVariable ExpressionResult { get; set; }

		/// <summary>
        /// Determines if this <see cref="DataStatement"/> contains any relation or
        /// or statement internal aggregate function.
        /// </summary>
        public bool IsAggregate
        {
			get { return _astate == Aggregation.aggregate; }
		}

		public virtual bool IsAssignment
		{
			get { return false; }
		}

		public virtual bool IsQuantified
		{
			get { return false; }
		}

		public virtual bool IsExpression
		{
			get { return false; }
		}

        public IVariable QuantificationResult { get; set; }

		public QueryPlanning.Plan QueryPlan
		{
			get { return _queryplan.Value; }
		}

		public Bucket RowCountLimit { get; set; }

		public override void AllocateVariables(StatementContext context)
        {
            base.AllocateVariables(context);

            // Reading QueryPlan builds the plan if it has not been read yet; a sub-query in a
            // nested iteration yields null, so this step is skipped.
            Bucket plan = QueryPlan;
            if (plan != null)
            {
                plan.AllocateVariables(context);
            }

            // Only registered sub-queries of the concrete SubQueryStatement type get their
            // variables here.
            foreach (var q in _givensubqueries.OfType<SubQueryStatement>())
            {
                q.AllocateVariables(context);
            }

            // Quantification takes precedence: a quantified statement gets one INT variable and
            // its aggregates get none. Otherwise each aggregate gets a variable named by statement
            // ID and position; for example, ID 7 with two aggregates gives $L7_AGG_0 and
            // $L7_AGG_1.
            if (IsQuantified)
            {
                QuantificationResult = context.AllocateVariable(DataTypeFactory.INT, "$L" + ID + "_Quantified");
            }
            else if (IsAggregate)
            {
                var index = 0;
                foreach (var aggregate in Aggregates)
                {
                    aggregate.Variable = context.AllocateVariable(aggregate.DataType, "$L" + ID + "_AGG_" + index++);
                }
            }
        }

        /// <summary>
        /// Without an override there is no enclosing context, so a name not found locally fails;
        /// derived types can supply one for lookups to fall back on.
        /// </summary>
        protected virtual IParentResolutionContext ParentRC
		{
			get { return null; }
		}

		/// <summary>
		/// Set by the first Validate call; while it is null, the statement is still being built.
		/// </summary>
		protected ISQLResolutionContext ProcedureRC { get; private set; }

		protected bool WasValidated
		{
			get { return ProcedureRC != null; }
		}

		protected List<Aggregate> _aggregates
			= new List<Aggregate>();

		protected DataStatement()
		{
			// Each Lazy runs its Validate* factory once on first read and keeps the result; in the
			// default Lazy mode, an exception thrown by the factory is kept as well.
			_queryplan = new Lazy<QueryPlanning.Plan>(ValidateQueryPlan);
			_giventables = new List<ITableAlias>();
			_tables = new Lazy<ITableAlias[]>(ValidateTables);
			_givensources = new List<ITableSource>();
			_sources = new Lazy<ITableSource[]>(ValidateSources);
			_condition = new AllCondition();
			_givensubqueries = new List<ISubQueryStatement>();
			_includedsubqueries = new Lazy<ISubQueryStatement[]>(ValidateIncludedSubQueries);
			_orderingvalues = new Lazy<ValueList>(ValidateOrderingValues);

		}

		/// <summary>
        /// Traces the specified message and data annotations to the in-memory trace buffer and the trace file.
        /// </summary>
        /// <param name="message">The message to trace.</param>
        /// <param name="data">The data items to trace with the message.</param>
        protected void TracePlan(string message, params object[] data)
        {
            if (Verbose)
            {
                Log.CreateDebug()
                    .WithHeader("[{0,-30}] {1}", this, message)
                    .WithData(data)
                    .Submit();
            }
        }

        /// <summary>
        /// Sets or modifies the bound state of a statement regarding any
        /// aggregate functions included therein.
        /// </summary>
        public void SetAggregate(bool isaggregate)
        {
			// The first call fixes the state, and a later call with the other value throws.
			// Example: after AddAggregate sets the state to aggregate, SetAggregate(false) raises
			// the mismatch error, while SetAggregate(true) changes nothing.
			var newstate = (isaggregate) ? Aggregation.aggregate : Aggregation.noaggregate;

			if (_astate == Aggregation.undefined)
            {
				Trace("R4204-20: aggregate state -> ["
						+ newstate + "]");

				_astate = newstate;
			}
            else if (_astate != newstate)
            {
				throw new InvalidOperationException("E4203-11: aggregate function mismatch.");
			}
		}

		public void SetOrdering(OrderingExpression list)
        {
			Ordering = list;
		}

		public void SetGrouping(GroupingExpression list)
        {
            Grouping = list;
        }

		public void AddAggregate(AggregateFunction aggfunc)
		{
			SetAggregate(true);
			_aggregates.Add(new Aggregate(aggfunc));
		}

		public virtual void AddSubQuery(SubQueryStatement query)
		{
            // Registration is allowed only before Validate, because the lazy table and source
            // lists are built from these lists afterwards.
            RuntimeChecking.Check(ProcedureRC == null);
			_givensubqueries.Add(query);
		}

		public void AddTableSource(ITableSource source)
		{
            RuntimeChecking.Check(ProcedureRC == null);
            _givensources.Add(source);

			// Each table of the source is also registered directly, so name resolution can find
			// it.
			foreach (var s in source.Tables)
            {
				AddTable(s);
			}
		}

		public virtual void AddCondition(Bucket bucket)
		{
			// After validation, a late condition is first validated through the stored context;
			// before validation it is covered when Validate validates the whole condition.
			if (ProcedureRC != null)
            {
				bucket = ProcedureRC.ValidateBucket(bucket);
			}

			_condition.AddRelation(bucket);
		}

		public virtual void AddTable(ITableAlias alias)
        {
            RuntimeChecking.Check(ProcedureRC == null);
            
            // Marks the alias as belonging to this statement before it becomes searchable.
            alias.SetOrigin(this);

            _giventables.Add(alias);
		}

        public void SetAffectedTable(ITableAlias value)
        {
            RuntimeChecking.Check(ProcedureRC == null);
            // Can be set only once; the alias is added to the given tables unless it is already
            // registered, so it never appears twice.
            RuntimeChecking.Check(_affectedtable == null
				, "E4196-04: affected table was already set.");

            _affectedtable = value;

			if (!_giventables.Contains(_affectedtable))
			{
				this.AddTable(value);
			}
        }

		public override void Validate(ISQLResolutionContext rc)
		{
			// Only the first call does any work; later calls are ignored, even with a different
			// context.
			if (ProcedureRC == null)
            {
				ProcedureRC = rc;

				foreach (var t in _giventables)
				{
					// Tables are validated by the outer context, while sub-queries, condition,
					// ordering and grouping are validated against this statement, so their names
					// resolve through GetColumn and GetAlias.
					rc.Validate(t);
				}

				// The cast requires every registered sub-query to be a SubQueryStatement.
				foreach (var q in _givensubqueries)
                {
					((SubQueryStatement)q).Validate(this);
				}

				if (Condition != null)
                {
					Condition.Validate(this);
				}

				if (Ordering != null)
                {
					Ordering.Validate(this);
				}

				if (Grouping != null)
                {
					Grouping.Validate(this);
				}
			}
		}

		ITableAlias ValidateTable(ITableAlias argument)
        {
			ProcedureRC.Validate(argument);
			return argument;
		}

		ITableAlias[] ValidateTables()
        {
			// Requires Validate to have run; the tables of included sub-queries are appended after
			// the directly registered ones.
			RuntimeChecking.Check(ProcedureRC != null);

			return _giventables
						.Select(t => ValidateTable(t))
							.Concat(IncludedSubQueries.OfType<SubQueryStatement>()
                                .SelectMany(q => q.Tables))
								.ToArray();

		}

		ITableSource ValidateSource(ITableSource argument)
        {
			this.Validate(argument);
			return argument;
		}

		ITableSource[] ValidateSources()
        {
			// Each included sub-query becomes its own table source after the registered sources,
			// and the resulting list is traced with each source's conditions.
			var raw = _givensources
                        .Select(ValidateSource)
                            .Concat(IncludedSubQueries
                                .Select(q => new Language.Queries.Sources.SubQueryTableSource(q)))
                                .ToArray();

			this.Trace("M4201-17: statement [" + this + "] using sources:"
			    , raw.Select(s => string.Format("[{0,-40}] {1}"
			    , s, s.GetConditions().ToSQL()))
			    .ToSeparatorList("\n"));

			return raw;
		}

        private ISubQueryStatement[] ValidateIncludedSubQueries()
        {
            ISubQueryStatement[] result;

            // A sub-query pulls no nested sub-queries into itself, so its list is empty; other
            // statements take the sub-queries their condition marks as includable.
            if (this is SubQueryStatement)
            {
                result = new SubQueryStatement[0];
            }
            else
            {
                result = Condition
                    .SelectIncludeableSubQueryRelations()
                        .Select(r => r.Query)
                            .OfType<SubQueryStatement>()
                                .ToArray();
            }
            return result;
        }
		/// <summary>
		/// Validates the ordering values.
		/// </summary>
		private ValueList ValidateOrderingValues()
		{
			ValueList result;
			// Without an ordering the list is empty rather than null; because the result is
			// cached, SetOrdering after the first read does not change it.
			if (Ordering == null)
            {
				result = new ValueList();
			}
            else
            {
				result = new ValueList(Ordering.Select(e => e.Expression));
			}
			return result;
		}

        public override void Emit(StatementContext context)
        {
            GeneratorSelector.Select(context, this).Generate();
        }

		/// <summary>
		/// Validates the query plan, 
		/// </summary>
		protected virtual Plan ValidateQueryPlan()
		{
			// A sub-query run inside a nested iteration gets no plan of its own.
			if (this is SubQueryStatement && ( (SubQueryStatement) this).IsPartOfNestedIteration)
			{
				return null;
			}

			// The index selector sees the full table and source lists, including those of included
			// sub-queries, plus condition, grouping and ordering; derived classes can rewrite the
			// result through ValidatePlan.
			var initial = new QueryPlanning.IndexSelector()
						.WithTables(this.Tables)
						.WithSources(Sources)
						.WithCondition(Condition)
						.WithGrouping(Grouping)
						.WithOrdering(Ordering)
						.Plan;

			TracePlan("M2138-02: generated query plan for [" + this + "]:", GetReparseableString(), initial.ToDebugString());

			var plan = ValidatePlan(initial);

			return plan;
		}

		protected void BuildSubQueryPlans()
		{
		}


		protected virtual Plan ValidatePlan(Plan plan)
		{
			return plan;
		}

		public IColumn GetColumn(object argument)
		{
			RuntimeChecking.Check(ProcedureRC != null);

			IColumn result = null;

			string name;

			// Accepts a plain name or a ColumnReference; any other type is rejected.
			if (argument is string)
            {
				name = (string) argument;
			}
            else if (argument is ColumnReference)
            {
				name = ((ColumnReference)argument).Name;
			}
            else if (argument == null)
            {
				throw new ArgumentNullException("argument");
			}
            else
            {
				throw new ArgumentException("E424-05: column argument [" + argument + "] was not accepted.");
			}

			// Only registered tables are searched; results that are not an IQueryColumn, such as
			// null, are dropped by OfType.
			var selection = _giventables
                                .Select(t => t.GetQueryColumn(name, false))
                                .OfType<IQueryColumn>().ToList();

			var count = selection.Count();

			if (count == 0)
            {	
				// With no local match, the lookup defers to the enclosing context when one exists.
				var parent = this.ParentRC;	

				if (parent != null)
                {
					return parent.GetColumn(name);
				}
			}

			if (count == 0)
            {
				throw new ParserStatusException(DB_STATUS.E_COLUMN_UNRESOLVED, "E4242-03: unresolved column reference "
					+ name.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + ".");
			}
            else if (count == 1)
            {
				result = selection.First();
			}
            else
            {
				// Several matches are settled in favour of the affected table: if aliases t1 and
				// t2 both have x and t1 is affected, x resolves to t1's column; otherwise the
				// reference is ambiguous.
				result = (from c in selection 
                          where c.Alias == this.AffectedTable 
                          select c).FirstOrDefault();

				if (result == null)
				{
					throw new ParserStatusException(DB_STATUS.E_COLUMN_AMBIGOUS, "E4242-04: ambigous column reference "
						+ name.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + ", could be one of: "
								+ selection.ToSeparatorList() + ".");
				}
			}
			return result;
		}

		public ITableDefinition GetTable(object tablename)
		{
			// Delegates to the stored context, so Validate must have run first.
			return ProcedureRC.GetTable(tablename);
		}

		public ITableAlias GetAlias(object argument)
		{
			string name;

			// Only string names are accepted, unlike GetColumn.
			if (argument is string)
			{
				name = (string) argument;
			}
            else
            {
				throw new ArgumentException("E2461-16: SQL2DB: string argument required.");
			}

			var list = _giventables.Where(t => t.MatchName(name)).ToList();
	

			var count = list.Count;

			// Zero matches first try the enclosing context, while several matches fail at once
			// without consulting it.
			if (count == 0)
			{	
				var parent = this.ParentRC;	

				if (parent != null)
                {
					return parent.GetAlias(argument);
				}
			}

			if (1 < count)
			{
				throw new ParserStatusException(DB_STATUS.E_TABLE_AMBIGOUS, "E2461-17: SQL2DB: ambigous table reference "
					+ name.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + ".");
			}
			else if (count == 0)
            {
				throw new ParserStatusException(DB_STATUS.E_TABLE_UNRESOLVED, "E2461-18: SQL2DB: unresolved table reference "
					+ name.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + ".");
			}

			return list.First();
		}

        public IProcedure GetProcedure(string procname)
        {
            return ProcedureRC.GetProcedure(procname);
        }
    }
}
