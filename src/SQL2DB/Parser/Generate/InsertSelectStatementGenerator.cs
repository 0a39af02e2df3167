/*
 * Generates INSERT ... SELECT. The inherited select generator iterates the source query, and at
 * the last stage the insert bindings are set on a cursor over the target table and the row is
 * inserted. That insert cursor is opened before the base class's cursors and closed after them.
 * When the source query reads the target table itself, the target alias is flagged as needing a
 * spooler, and a nested-iteration plan is then wrapped in a Spooling node.
 */
using Common;

using SQL2DB.Diagnostics;
using SQL2DB.Exceptions;
using SQL2DB.Language;
using SQL2DB.LogicalSchema;
using SQL2DB.Op.Cursor;
using SQL2DB.PhysicalSchema;
using SQL2DB.Language.DML;
using SQL2DB.Language.Queries;
using SQL2DB.Language.Statements.Abstract;
using SQL2DB.Extensions;
using SQL2DB.Language.Schemas;

using System.Linq;

namespace SQL2DB.Parser.Generate
{
 /// <summary>
 /// Code generator for Insert statments.
 /// Transforms a "Insert" into a native
 /// code seqence.
 /// </summary>
 internal class InsertSelectStatementGenerator : SelectStatementGenerator4205
 {
   protected ITableAlias Table
   {
     get { return InsertStatement.AffectedTable; }
   }

   public InsertStatement InsertStatement { get; }
   protected SQL2DB.Op.Cursor.CursorOpen Cursor { get; private set; }

   public bool RequireSpooler
   {
     get
     {
       return Table.RequireSpooler;
     }
   }

   public InsertSelectStatementGenerator(StatementContext context, InsertStatement statement, DataQueryStatement query)
     : base(context, query)
   {
     InsertStatement = statement;
     // The source query must not be an assignment query.
     Check(!query.IsAssignment, null);
     // The flag is set here in the constructor and read back through RequireSpooler during plan
     // validation. An example is INSERT INTO t SELECT ... FROM t.
     Table.RequireSpooler = query.AllTables.Any(t =>
         t.Table == Table.Table);
   }

   protected override void AllocateCursors()
   {
     // The target cursor opens before the base cursors, and ReleaseCursors closes it after them,
     // so the opens and closes nest.
     Emit(Cursor = new CursorOpen(Table, null));
     base.AllocateCursors();
   }

   protected override void ReleaseCursors()
   {
     base.ReleaseCursors();
     Emit(new CursorClose(Cursor));
   }

   protected override SQL2DB.QueryPlanning.Plan ValidateQueryPlan()
   {
     var qp = base.ValidateQueryPlan();

     // Only NestedIteration plans are wrapped, and other plan shapes pass through unchanged even
     // when the flag is set.
     if (RequireSpooler && qp is SQL2DB.QueryPlanning.Plans.NestedIteration)
       qp = new SQL2DB.QueryPlanning.Plans.Spooling(qp);

     return qp;
   }

   protected override void EmitLastStageAction(Stage stage)
   {
     // This binds the insert column/value pairs for the current row, then inserts one row per
     // last-stage pass.
     EmitCursorSetBindings(Cursor, InsertStatement.Pairs, CursorDataClass.Insert);
     Emit(new CursorInsert(Cursor, CursorDataClass.Insert));
   }
 }
}
