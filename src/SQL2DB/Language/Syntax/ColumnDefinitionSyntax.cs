/*
 * Parses one column definition inside a table body: an identifier name, a data type read by
 * DataTypeSyntax.Parse, then optional IDENTITY, NULL, NOT NULL and PRIMARY KEY modifiers in any
 * order. A small state machine tracks the two-word modifiers. Parsing stops on a comma, closing
 * bracket or end of file without consuming it, so the caller handles list separators.
 */
using Common;
using SQL2DB.LogicalSchema;
using SQL2DB.Exceptions;
using SQL2DB.Factory;
using SQL2DB.Language.Schemas;
using SQL2DB.PhysicalSchema;
using SQL2DB.Tokens;

namespace SQL2DB.Language.Syntax;

class ColumnDefinitionSyntax
{
    static public IColumnDefinition Parse(ISQLParserContext reader)
    {
        IDataType dataType;
        // Parser state: 0 expects a new modifier, 1 has seen NOT and needs NULL, 5 has seen
        // PRIMARY and needs KEY.
        var state = (byte)0;

        var columnName = reader.ReadExpect<Identifier>();
        dataType = DataTypeSyntax.Parse(reader);

        var definition = new ColumnDefinition(columnName.Value, dataType);

        while (true)
        {
            var token = reader.Current;

            // The terminator stays as the current token; CreateTableSyntax consumes the comma or
            // closing bracket itself.
            if (token is Comma or BracketClose or EndOfFile) break;

            // IDENTITY is tested before the state checks, so it is accepted in any state, even
            // between NOT and NULL.
            if (token is IDENTITY)
            {
                definition.IsIdentity = true;
                reader.Read();
                continue;
            }

            if (state is 0)
            {
                if (token is NOT)
                {
                    reader.Read();
                    // Nullability becomes false as soon as NOT is read. A later NULL modifier sets
                    // it back to true, so "NOT NULL NULL" ends nullable.
                    definition.IsNullable = false;
                    state = 1;
                    continue;
                }
                if (token is NULL)
                {
                    reader.Read();
                    definition.IsNullable = true;
                    continue;
                }
                if (token is PRIMARY)
                {
                    reader.Read();
                    state = 5;
                    continue;
                }
                throw new ParserSyntaxErrorException(token.Location,
                                $"E2422-18: unexpected token {token.Value.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)}.");
            }
            if (state is 1)
            {
                if (token is NULL)
                {
                    reader.Read();
                    state = 0;
                    continue;
                }
                throw new ParserSyntaxErrorException(token.Location,
                                "E2422-19: expected NULL token.");
            }
            if (state is 5)
            {
                if (token is KEY)
                {
                    definition.IsInlinePrimaryKey = true;
                    reader.Read();
                    state = 0;
                    continue;
                }
                throw new ParserSyntaxErrorException(token.Location,
                                "E2422-20: expected 'KEY' token.");
            }
            throw new ParserSyntaxErrorException(token.Location,
                                $"E2422-21: unexpected token {token.Value.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)}.");
        }

        return definition;
    }
}
