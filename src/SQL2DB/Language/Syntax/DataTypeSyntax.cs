/*
 * Creates a data type from the current token's text and reads its optional bracketed length. A
 * type with a length specification accepts a number or MAX. A type that requires a length throws
 * when no bracket follows, and any other type is returned without a length set. Types without a
 * length specification never look for a bracket.
 */
using System;
using SQL2DB.DataTypes.Abstract;
using SQL2DB.Exceptions;
using SQL2DB.Factory;
using SQL2DB.LogicalSchema;
using SQL2DB.PhysicalSchema;
using SQL2DB.Tokens;

namespace SQL2DB.Language.Syntax;

class DataTypeSyntax
{
    static public IDataType Parse(ISQLParserContext reader)
    {
        // The name token is consumed unconditionally, and the factory is given its text.
        var dataType = DataTypeFactory.Create(reader.Current.Value);
        reader.Read();
        if (dataType.HasLengthSpecification)
        {
            if (!reader.Read(typeof(BracketOpen)))
            {
                if (dataType.RequiresLengthSpecification)
                {
                    throw new ParserSyntaxErrorException(reader.Location,
                        $"data type {dataType.TypeName} requires length specification.");
                }
            }
            else
            {
                int length;
                if (reader.Match(typeof(MAX)))  
                {
                    // MAX resolves to the type's MaximumAllowableLength, so VARCHAR(MAX) stores
                    // that upper limit as its length.
                    length = dataType.MaximumAllowableLength;
                }
                else if (reader.Match(typeof(Number)))
                {
                    // Int32.Parse throws on a number outside the Int32 range, and the parsed
                    // length is set with no range check here.
                    length = Int32.Parse(reader.Current.Value);
                }
                else 
                {
                    throw new ParserSyntaxErrorException(reader.Location,
                            "numeric length specification or 'max' expected.");
                }
                dataType.SetMaximumLength(length);
                reader.Read();
                if (!reader.Read(typeof(BracketClose)))
                {
                    throw new ParserExpectedTokenErrorException(reader.Location, 
                        new BracketClose(), reader.Current);
                }
            }
        }

        return dataType;
    }
}
