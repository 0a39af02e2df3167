/*
 * Parses a table alias and an optional INDEX followed by a number, with the index defaulting to 0.
 * A missing number after INDEX throws a plain Exception rather than a parser error.
 */
using SQL2DB.LogicalSchema;
using SQL2DB.Language.Statements.Diagnostics;
using SQL2DB.Tokens;

namespace SQL2DB.Language.Syntax;

class DumpTableSyntax : ISQLSyntax
{
    /// <summary>
    ///     Syntax:   
    ///         DUMPTABLE table-name [INDEX number]
    /// </summary>
    public object Parse(ISQLParserContext reader)
    {
        int index = 0;
        var alias = reader.ParseTableAlias();
        if (reader.Match(typeof(INDEX)))
        {
            reader.Read();
            if (!reader.Match(typeof(Number))) throw new System.Exception("Expected index number.");
            // Read() returns the consumed token, so the number is parsed and the reader advanced
            // in one step.
            index = int.Parse(reader.Read().Value);
        }
        return new DumpTableStatement(alias, index);
    }
}
