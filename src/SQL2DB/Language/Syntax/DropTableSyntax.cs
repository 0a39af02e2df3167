using SQL2DB.Language.Statements.Schemas;

namespace SQL2DB.Language.Syntax;

class DropTableSyntax : ISQLSyntax
{
    /// <summary>
    ///     DROP TABLE name ;
    /// </summary>
    public object Parse(ISQLParserContext reader)
    {
        // Nothing after the name is consumed; the statement terminator is left to the caller.
        return new DropTableStatement(reader.ParseQualifiedName());
    }
}
