/*
 * Abstract base for data statement generators. It combines IterationGenerator with
 * IStatementGenerator and passes the context and statement through unchanged.
 */
using SQL2DB.Interfaces;
using SQL2DB.Language;
using SQL2DB.LogicalSchema;
using SQL2DB.Language.Statements.Abstract;

namespace SQL2DB.Parser.Generate.Abstract
{
    internal abstract class DataStatementGenerator : IterationGenerator, IStatementGenerator
    {
        public DataStatementGenerator(StatementContext context, DataStatement statement) : base(context, statement)
        {
        }
    }
}
