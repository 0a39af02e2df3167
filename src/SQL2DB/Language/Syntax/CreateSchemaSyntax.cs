/*
 * Reads an optional numeric ordinal and a schema name, then pushes a SchemaElements parser state
 * holding a new Schema instead of returning a result. The unwind condition matches any object that
 * implements ISchema.
 */
using System;
using SQL2DB.Exceptions;
using Common;
using SQL2DB.LogicalSchema;
using SQL2DB.Language.ParserStates;
using SQL2DB.Language.Schemas;
using SQL2DB.Tokens;

namespace SQL2DB.Language.Syntax;

class CreateSchemaSyntax : ISQLSyntax, ISQLSyntaxUnwind
{
    public String Name { get; private set; }

    public object Parse(ISQLParserContext pc)
    {
        // -1 marks a schema written without an ordinal, and a leading 3 gives ordinal 3.
        // Int32.Parse throws on numbers beyond the Int32 range.
        var ordinal = -1;
        if (pc.Match(typeof(Number)))
        {
            ordinal = Int32.Parse(pc.Current.Value);
            pc.Read();
        }

        if (!pc.Match(typeof(Identifier)))
        {
            throw new ParserSyntaxErrorException(pc.Location,
                              "expected schema name identifier.");
        }
        Name = pc.Current.Value;
        pc.Read();
        pc.Push(new SchemaElements(), new Schema(Name, ordinal));
        // The result is null because the schema is carried by the pushed state, not by a returned
        // statement.
        return null;
    }

    public Func<object, bool> GetUnwindCondition()
    {
        return e => e is ISchema;
    }
}
