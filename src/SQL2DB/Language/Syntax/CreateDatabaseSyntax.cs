/*
 * Builds a CreateDatabaseStatement whose catalog name is the single identifier that follows. It
 * also copies the FilesDirectory environment variable from the parser context into the statement.
 * A non-identifier throws before anything is consumed.
 */
using SQL2DB.Exceptions;
using SQL2DB.Language.ParserStates;
using SQL2DB.Language.Schemas;
using SQL2DB.Language.Statements;
using SQL2DB.Tokens;

namespace SQL2DB.Language.Syntax;

class CreateDatabaseSyntax : ISQLSyntax
{
    public object Parse(ISQLParserContext pc)
    {
        if (!pc.Match(typeof(Identifier)))
        {
            throw new ParserUnexpectedTokenErrorException(pc);
        }

        var stmt = new CreateDatabaseStatement();
        stmt.FilesDirectory = (string)pc.RequestEnvironmentVariable("FilesDirectory");
        stmt.CatalogName = pc.Current.Value;
        pc.Read();

        return stmt;
    }
}
