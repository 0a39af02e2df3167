/*
 * Reads one number as the DBCC code of a DbccStatement. Any other token throws before it is
 * consumed, and Int32.Parse throws on values beyond the Int32 range.
 */
using System;
using SQL2DB.Exceptions;
using SQL2DB.Language.ParserStates;
using SQL2DB.Language.Statements;
using SQL2DB.Tokens;

namespace SQL2DB.Language.Syntax;

class DbccSyntax : ISQLSyntax
{
    public object Parse(ISQLParserContext pc)
    {
        if (!pc.Match(typeof(Number)))
        {
            throw new ParserUnexpectedTokenErrorException(pc);
        }

        var stmt = new DbccStatement();
        stmt.Code = Int32.Parse(pc.Current.Value);
        pc.Read();
        return stmt;
    }
}
