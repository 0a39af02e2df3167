/*
 * Parses a named table constraint that follows the CONSTRAINT keyword: a name, then PRIMARY KEY,
 * UNIQUE or FOREIGN KEY, then a bracketed column list read by UniqueColumnNameListSyntax. Each
 * listed column is added to the constraint in list order. A foreign key also parses its reference
 * part through ReferenceKeySyntax after the closing bracket.
 */
using SQL2DB.Exceptions;
using SQL2DB.LogicalSchema;
using SQL2DB.Language.Constraints;
using SQL2DB.Tokens;
using SQL2DB.Language.Queries;

namespace SQL2DB.Language.Syntax;

class ConstraintSyntax
{
    public Constraint Parse(ISQLParserContext reader)
    {
        if (!reader.Match(typeof(Identifier)))
        {
            throw new ParserSyntaxErrorException(reader.Location,
                "constraint identifier expected.");
        }
        var name = reader.Current;
        reader.Read();

        Constraint constraint;

        // Match only tests the current token and Read() advances. When Read(type) returns false,
        // the expected token is missing.
        if (reader.Match(typeof(PRIMARY)))
        {
            constraint = new PrimaryKeyConstraint(name.Value);
            reader.Read();
            if (!reader.Read(typeof(KEY)))
            {
                throw new ParserExpectedTokenErrorException(reader, new KEY());
            }
        }
        else if (reader.Match(typeof(UNIQUE)))
        {
            // UNIQUE has no second keyword, so only one token is consumed before the opening
            // bracket.
            constraint = new UniqueKeyConstraint(name.Value);
            reader.Read();
        }
        else if (reader.Match(typeof(FOREIGN)))
        {
            constraint = new ForeignKeyConstraint(name.Value);
            reader.Read();
            if (!reader.Read(typeof(KEY)))
            {
                throw new ParserExpectedTokenErrorException(reader, new KEY());
            }
        }
        else
        {
            throw new ParserUnexpectedTokenErrorException(reader);
        }
        if (!reader.Read(typeof(BracketOpen)))
        {
            throw new ParserUnexpectedTokenErrorException(reader);
        }
        foreach (var cn in new UniqueColumnNameListSyntax().Parse(reader))
        {
            constraint.AddObject(cn);
        }
        if (!reader.Read(typeof(BracketClose)))
        {
            throw new ParserExpectedTokenErrorException(reader, new BracketClose());
        }

        // The referenced part follows the column list, so it can only be parsed after the closing
        // bracket has been consumed.
        if (constraint is ForeignKeyConstraint fku)
        {
            fku.References = new ReferenceKeySyntax().Parse(reader);
        }

        return constraint;
    }
}
