using SQL2DB.Extensions;
using SQL2DB.Interfaces;
using SQL2DB.Language;
using SQL2DB.Language.DML;
using SQL2DB.Op;
using SQL2DB.Op.Cursor;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.Parser.Generate
{
 /// <summary>
 /// Code generator for Insert statments.
 /// Transforms a "Insert" into a native
 /// code seqence.
 /// </summary>
 internal class InsertValuesStatementGenerator : StatementGenerator, IStatementGenerator
 {
   protected InsertStatement InsertStatement { get; }

   public InsertValuesStatementGenerator(
      StatementContext context,
      InsertStatement statement) : base(context, statement)
   {
     InsertStatement = statement;
   }

   /// <summary>
   /// Opens a cursor on the affected table, binds the
   /// inserted values, inserts the row and closes the cursor.
   /// </summary>
   public override void Generate()
   {
     // A single row: one cursor for open, bind, insert and close, with no query plan.
     CursorOpen cursor = new CursorOpen(InsertStatement.AffectedTable);
     Emit(cursor);

     EmitCursorSetBindings(cursor, InsertStatement.Pairs, CursorDataClass.Insert);

     Emit(new CursorInsert(cursor, CursorDataClass.Insert));
     Emit(new CursorClose(cursor));
   }
 }
}
