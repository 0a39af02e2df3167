/*
 * Parses a table body into a Table: an optional object number and a qualified name, then a
 * bracketed sequence of column definitions and CONSTRAINT clauses. The loop consumes commas
 * itself, so the member parsers stop before them. The closing bracket ends the loop and is
 * consumed.
 */
using Common;
using SQL2DB.Exceptions;
using SQL2DB.Language.Constraints;
using SQL2DB.Language.Schemas;
using SQL2DB.Tokens;

namespace SQL2DB.Language.Syntax;

class CreateTableSyntax : ISQLSyntax
{
    /// <summary>
    ///     'CREATE' 'TABLE' table-name '(' list ')' 'GO'
    /// </summary>
    public object Parse(ISQLParserContext reader)
    {
        var ordinal = reader.ParseSchemaObjectNumber();
        var table = new Table(reader.ParseQualifiedName(), ordinal);

        if (!reader.Read(typeof(BracketOpen)))
        {
            throw new ParserSyntaxErrorException(reader.Location,
                                    "E4215-11: expected '('.");
        }
        // Commas are skipped, not required, so a leading or doubled comma is accepted and a column
        // may follow a constraint without one.
        while (true) 
        {
            var token = reader.Current;

            if (token is BracketClose)
            {
                reader.Read();
                break;
            }
            if (token is Identifier)
            {
                // There is no Read here because ColumnDefinitionSyntax consumes the column name
                // itself. The CONSTRAINT branch, in contrast, consumes its keyword before calling
                // ConstraintSyntax.
                table.AddObject(ColumnDefinitionSyntax.Parse(reader));
                continue;
            }
            if (token is CONSTRAINT)
            {
                reader.Read();
                table.AddConstraint(new ConstraintSyntax().Parse(reader));
                continue;
            }
            if (token is Comma)
            {
                reader.Read();
                continue;
            }
            throw new ParserSyntaxErrorException(reader.Location,
                $"E2422-18: SQL unexpected token {token.Value.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} in CREATE TABLE.");
        }

        return table;
    }
}
