/*
 * Builds the delete action for a DELETE statement on top of the inherited query generation. The
 * base class iterates the matching rows, and the last stage deletes the row under the affected
 * table's cursor. When the statement also reaches the affected table through another alias,
 * spooling is used instead. The plan is wrapped in a Spooling node keyed by the table's first
 * index columns, and only those columns are iterated. The last stage then seeks the row again by
 * key before deleting it. The key columns and the spooling decision are each computed lazily, once
 * per generator.
 */
using Common;

using SQL2DB.CodeGeneration;
using SQL2DB.Exceptions;
using SQL2DB.Extensions;
using SQL2DB.Interfaces;
using SQL2DB.Language;
using SQL2DB.Language.DML;
using SQL2DB.Language.Queries;
using SQL2DB.LogicalSchema;
using SQL2DB.Op;
using SQL2DB.Op.Cursor;
using SQL2DB.Op.Errors;
using SQL2DB.PhysicalSchema;
using SQL2DB.QueryPlanning;
using SQL2DB.QueryPlanning.Plans;

using System;
using System.Collections.Generic;
using System.Linq;

namespace SQL2DB.Parser.Generate
{
 /// <summary>
 /// DeleteStatement Generator
 /// </summary>
 internal class DeleteStatementGenerator : SelectStatementGenerator4205
 {
   readonly Lazy<QueryColumn[]> _keyvalues;
   readonly Lazy<bool> _requirespooler;
   protected DeleteStatement DeleteStatement { get; }

   protected IEnumerable<QueryColumn> KeyValues
   {
     get { return _keyvalues.Value; }
   }

   protected bool RequireSpooler
   {
     get { return _requirespooler.Value; }
   }

   protected ITableAlias Table
   {
     get { return DeleteStatement.AffectedTable; }
   }

   public DeleteStatementGenerator(
     StatementContext context, DeleteStatement statement)
     : base(context, statement)
   {
     DeleteStatement = statement;
     _keyvalues = new Lazy<QueryColumn[]>(ValidateKeyValues);
     _requirespooler = new Lazy<bool>(ValidateRequireSpooler);
   }

   private QueryColumn[] ValidateKeyValues()
   {
     // The key comes from the first index of the physical table, so First() throws
     // InvalidOperationException for a table with no indexes.
     return Table.Table.Indexes.First().Columns.Select(e =>
       Table.GetQueryColumn(e.Name, true)).Cast<QueryColumn>().ToArray();
   }

   private bool ValidateRequireSpooler()
   {
     // This is true only when some other alias in the statement's tables points at the same
     // physical table as the affected alias. For example, a DELETE on t whose subquery also reads
     // t as b.
     return DeleteStatement.Tables.Any(t => t.Table == Table.Table && t != Table);
   }

   protected override QueryPlanning.Plan ValidateQueryPlan()
   {
     var qp = base.ValidateQueryPlan();

     // The decision is stored on the alias so that other code reading Table.RequireSpooler sees
     // it.
     Table.RequireSpooler = RequireSpooler;

     if (Table.RequireSpooler)
       qp = new Spooling(qp, KeyValues);

     return qp;
   }

   protected override IterationValueList ValidateIterationValues()
   {
     // When spooling, only the key columns travel through iteration, because the delete finds its
     // row again by those keys.
     if (RequireSpooler)
       return new IterationValueList(KeyValues);

     return base.ValidateIterationValues();
   }

   protected override void EmitLastStageAction(Stage stage)
   {
     CursorOpen cursor = Context.GetCursor(Table);

     if (RequireSpooler)
     {
       foreach (var column in KeyValues)
       {
         // Each key value is evaluated and set as a search field, so the select and move that
         // follow position the cursor on the row with that key.
         Emit(column);
         Emit(new CursorSetField(cursor, column.Definition, CursorDataClass.Search));
       }
       Emit(new CursorSelect(cursor, true));
       Emit(new CursorMove(cursor));
       // This raises E_RECORD_NOT_FOUND when the move result is false, before any delete is
       // emitted.
       Emit(new RaiseErrorIfFalse(DB_STATUS.E_RECORD_NOT_FOUND));
     }

     Emit(new CursorDelete(cursor));
   }
 }
}
