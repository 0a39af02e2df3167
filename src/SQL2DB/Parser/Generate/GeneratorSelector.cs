/*
 * Picks the code generator for a parsed data statement. Queries, INSERT with a source query,
 * INSERT with literal values, UPDATE and DELETE each get their own generator type, and any other
 * statement throws NotSupportedException. Its tracing goes through the shared debug log, but
 * ShowVerbose is a constant false, so the trace call here produces no output.
 */
using Common;

using SQL2DB.Interfaces;
using SQL2DB.Language;
using SQL2DB.Language.DML;
using SQL2DB.Language.Statements.Abstract;
using SQL2DB.PhysicalSchema;

using System.Diagnostics;

namespace SQL2DB.Parser.Generate
{
 /// <summary>
 /// Selects the statement generator
 /// matching the kind of data statement.
 /// </summary>
 class GeneratorSelector
 {
   protected static bool ShowVerbose
   {
     // This is constant false, which turns off every Trace call in Select.
     get { return false; }
   }

   public override string ToString()
   {
     return GetType().Name;
   }

   protected static void Trace(bool condition, string message, params object[] data)
   {
     if (condition)
       Log.CreateDebug().WithHeader("[{0,-30}] {1}",
         nameof(GeneratorSelector), message).WithData(data).Submit();
   }

   public static IStatementGenerator Select(StatementContext context, DataStatement statement)
   {
     IStatementGenerator generator;
     // Queries are tested first, and the remaining statement kinds are matched by type in turn.
     if (statement is DataQueryStatement query)
       generator = new SelectStatementGenerator4205(context, query);
     else if (statement is InsertStatement insert)
     {
       var source = insert.Source;
       // A non-null Source means INSERT ... SELECT, while a null Source means an INSERT with a
       // value list.
       if (source != null)
         generator = new InsertSelectStatementGenerator(context, insert, source);
       else
         generator = new InsertValuesStatementGenerator(context, insert);
     }
     else if (statement is UpdateStatement update)
       generator = new UpdateStatementGenerator(context, update);
     else if (statement is DeleteStatement delete)
       generator = new DeleteStatementGenerator(context, delete);
     else
       throw new System.NotSupportedException("E4203-20: no generator for [" + statement + "].");

     // This is skipped in practice because ShowVerbose always returns false.
     Trace(ShowVerbose, "M4203-21: statement [" + statement + "] using generator ["+generator+"] ...");

     return generator;
   }
 }
}
