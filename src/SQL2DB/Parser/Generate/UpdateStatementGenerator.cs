/*
 * Generates an UPDATE on top of the stages of SelectStatementGenerator4205. When the affected
 * table requires a spooler, the query plan is wrapped in Spooling and the iteration values become
 * a full row, one value per table column. The last stage then reads each column back from the
 * spooler and inserts the row through the cursor. Otherwise the last stage sets only the bound
 * columns and issues CursorUpdate. Bindings, cursor and spool values are built lazily on first
 * access, and every default stage action is followed by CursorDelete.
 */
using System;
using SQL2DB.Diagnostics;
using SQL2DB.Extensions;
using SQL2DB.Language;
using SQL2DB.Language.DML;
using SQL2DB.Language.Queries;
using SQL2DB.LogicalSchema;
using SQL2DB.Op.Cursor;
using SQL2DB.Op.Spooler;
using SQL2DB.PhysicalSchema;
using SQL2DB.QueryPlanning;
using SQL2DB.QueryPlanning.Plans;
using System.Collections.Generic;
using System.Linq;

namespace SQL2DB.Parser.Generate
{
    // https://learn.microsoft.com/en-us/sql/t-sql/statements/update-transact-sql
    internal class UpdateStatementGenerator : SelectStatementGenerator4205
    {
        /// <summary>
        /// Each value is built once, on first access rather than in the constructor; SpoolingValues
        /// is evaluated only when RequireSpooler holds.
        /// </summary>
        readonly Lazy<ColumnValueBinding[]> _bindings;
        readonly Lazy<Bucket[]> _spoolingvalues;
        readonly Lazy<CursorOpen> _cursor;

        // input data
        protected ColumnValueBinding[] Bindings
        {
            get 
            {
                return _bindings.Value;
            }
        }
        protected CursorOpen Cursor
        {
            get 
            {
                return _cursor.Value;
            }
        }
        protected IEnumerable<Bucket> SpoolingValues 
        {
            get
            {
                return _spoolingvalues.Value;
            }
        }

        // generator data
        protected bool RequireSpooler 
        {
            get
            {
                // Reflects the Spooling wrapper that ValidateQueryPlan adds.
                return QueryPlan is Spooling;
            }
        }
        protected ITableAlias Table
        {
            get
            {
                return UpdateStatement.AffectedTable;
            }
        }
        
        public UpdateStatement UpdateStatement {get;}

        public UpdateStatementGenerator(StatementContext context, UpdateStatement statement) : base(context, statement)
        {
            UpdateStatement = statement;
            _bindings = new Lazy<ColumnValueBinding[]>(ValidateBindings);
            _spoolingvalues = new Lazy<Bucket[]>(() => ValidateSpoolingValues().ToArray());
            _cursor = new Lazy<CursorOpen>(ValidateCursor);
        }
        ColumnValueBinding[] ValidateBindings()
        {
            // Every SET value must be a ColumnValueBinding; the filtered array keeps their order.
            Check(Statement.Values.All(e => e is ColumnValueBinding));
            return Statement.Values.OfType<ColumnValueBinding>().ToArray();
        }
        CursorOpen ValidateCursor()
        {
            return Context.GetCursor(Table);
        }
        /// <summary>
        /// Yields one value per table column, in column order: the bound new value, or the column's
        /// current query column when it is unbound. For columns a, b, c with SET b = b + 1 it
        /// yields a, b + 1, c. If a column is bound twice, the first binding wins.
        /// </summary>
        IEnumerable<Bucket> ValidateSpoolingValues()
        {
            foreach (var column in Table.Table.Columns)
            {
                var match = Bindings.FirstOrDefault(e => e.Column == column);

                if (match != null)
                {
                    yield return match.Value;
                }
                else
                {
                    yield return (QueryColumn)Table.GetQueryColumn(column, true);
                }  
            }
        }
        protected override Plan ValidateQueryPlan()
        {
            var result = base.ValidateQueryPlan();

            if (UpdateStatement.AffectedTable.RequireSpooler)
            {
                result = new Spooling(result);
            }
            return result;
        }
        protected override IterationValueList ValidateIterationValues()
        {
            IterationValueList result;

            if (RequireSpooler)
            {
                result = new IterationValueList(SpoolingValues);    
            }
            else
            {
                result = base.ValidateIterationValues();
            }
            return result;
        }
        protected override void EmitStageDefaultAction(Stage stage)
        {
            base.EmitStageDefaultAction(stage);
            Emit(new CursorDelete(Cursor));
        }
        /// <summary>
        /// The spooled branch inserts a complete row, which is why SpoolingValues carries every
        /// column. Each SpoolerGetField pushes one value that the following CursorSetField stores,
        /// and the early return skips the in-place update. The other branch sets only the bound
        /// columns, with the Table data class, and then issues CursorUpdate.
        /// </summary>
        protected override void EmitLastStageAction(Stage stage)
        {
            if (stage is SpoolingStage spoolerstage)
            {
                foreach (var column in Table.Table.Columns)
                {
                    Emit(new SpoolerGetField(spoolerstage.Spooler, column.ColumnId));
                    Emit(new CursorSetField(Cursor, column, CursorDataClass.Insert));
                }
                Emit(new CursorInsert(Cursor, CursorDataClass.InsertIdentity));
                return;
            }
            EmitCursorSetBindings(Cursor, Bindings, CursorDataClass.Table);
            Emit(new CursorUpdate(Cursor));
        }
    }
}
