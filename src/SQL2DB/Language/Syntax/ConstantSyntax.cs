/*
 * Turns a literal token into a Constant paired with an inferred data type. Integers become INT or
 * BIGINT by range, quoted strings become VARCHAR and binary literals VARBINARY sized to their
 * length, and floats become FLOAT. The reader overload consumes the token before typing it, and
 * any other token kind throws ArgumentException rather than a parser error.
 */
using System;
using Common;
using SQL2DB.Exceptions;
using SQL2DB.LogicalSchema;
using SQL2DB.Factory;
using SQL2DB.Language.Expressions;
using SQL2DB.PhysicalSchema;
using SQL2DB.Tokens;

namespace SQL2DB.Language.Syntax;

class ConstantSyntax
{
    static public Constant Parse(ISQLParserContext reader)
    {
        return Parse(reader.Read());
    }

    static public Constant Parse(Token token)
    {
        IDataType dataType;

        if (token is Number number)
        {
            dataType = GetDataTypeForNumber(number);
        }
        else if (token is QuotedString)
        {
            // The maximum length is the character count of the token value.
            dataType = DataTypeFactory.Create(DataTypeIdentifier.VARCHAR).WithMaximumLength(token.Value.Length);
        }
        else if (token is FloatValue)
        {
            dataType = DataTypeFactory.Create(DataTypeIdentifier.FLOAT);
        }
        else if (token is BinaryValue bv)
        {
            dataType = DataTypeFactory.Create(DataTypeIdentifier.VARBINARY)
                                      .WithMaximumLength(bv.Data.Length);
        }
        else
        {
            throw new ArgumentException(
                $"E4195-04: unsupported constant [{token.GetType().Name}].");
        }

        return new Constant(token, dataType);
    }

    static IDataType GetDataTypeForNumber(Number token)
    {
        var value = token.Value;

        // The narrowest type wins: 42 parses as Int32 and gives INT, 3000000000 fails Int32 but
        // fits Int64 and gives BIGINT, and anything beyond Int64 throws.
        if (Int32.TryParse(value, out var _))
        {
            return DataTypeFactory.Create(DataTypeIdentifier.INT);
        }
        if (Int64.TryParse(value, out var _))
        {
            return DataTypeFactory.Create(DataTypeIdentifier.BIGINT);
        }
        throw new ArgumentException(
            $"E2138-09: malformed numeric value {value.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)}.");
    }
}
