/*
 * Parses DELETE with an optional FROM and a qualified table name, then reads query clauses through
 * the shared QuerySyntax logic. The statement is pushed as the current element during that parse
 * and popped in finally, even when parsing throws.
 */
using SQL2DB.Exceptions;
using SQL2DB.Language.DML;
using SQL2DB.Language.ParserStates;
using SQL2DB.Tokens;

namespace SQL2DB.Language.Syntax;

class DeleteSyntax : QuerySyntax, ISQLSyntax
{
    public object Parse(ISQLParserContext reader)
    {
        reader.Read(typeof(FROM));
        var delete = new DeleteStatement(reader.ParseQualifiedName());

        try
        {
            reader.Push(new StatementElement(), delete);

            ParseQueryClauses(reader, delete);
        }
        finally
        {
            reader.Pop();
        }

        return delete;
    }
}
