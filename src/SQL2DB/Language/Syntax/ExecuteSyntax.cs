/*
 * Parses EXECUTE with an optional variable-equals result target, a required procedure name and an
 * optional argument list read by the shared QuerySyntax logic.
 */
using SQL2DB.Exceptions;
using SQL2DB.Language.Procedures;
using SQL2DB.Tokens;

namespace SQL2DB.Language.Syntax;

class ExecuteSyntax : QuerySyntax, ISQLSyntax
{
    public object Parse(ISQLParserContext reader)
    {
        reader.Read<EXECUTE>();
        var ex = new ExecuteStatement();

        if (reader.Current is VariableOrParameter)
        {
            ex.Result = reader.ParseVariableReference();
            // The result variable must be followed by '=', otherwise an expected-token error is
            // thrown.
            if (!reader.Read<Equality>())
            {
                throw new ParserExpectedTokenErrorException(reader, new Equality());
            }
        }

        if (!reader.Match<Identifier>())
        {
            throw new ParserSyntaxErrorException(reader.Location,
                    "E2138-06: EXECUTE statement expects a procedure name.");
        }
        ex.ProcedureName = reader.Current.Value;
        reader.Read();

        if (reader.Current is not EndOfFile)
        {
            // Arguments are parsed only when the token after the name is neither end of file nor a
            // keyword other than NULL. A NULL argument is therefore parsed, while any other
            // keyword leaves Arguments unset.
            if (reader.Current is not Keyword || reader.Current is NULL)
            {
                ex.Arguments = ParseQueryResultList(reader, false, false);
            }
        }

        return ex;
    }
}
