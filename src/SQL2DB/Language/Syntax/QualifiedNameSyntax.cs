/*
 * Parses dotted names. ParseQualifiedName collects identifier parts into an UnresolvedName.
 * ParseColumnReferenceOrFunctionCall decides whether a dotted name is a column reference or, when
 * a single name is followed by '(', a function call. ParseFunctionName maps a name onto
 * FunctionIdentifier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using SQL2DB.Exceptions;
using SQL2DB.Language.Schemas;
using SQL2DB.Language.Expressions;
using SQL2DB.Interfaces;
using SQL2DB.PhysicalSchema;
using SQL2DB.Tokens;
using SQL2DB.Language.Queries;

namespace SQL2DB.Language.Syntax
{
    class QualifiedNameSyntax
    {
        public static UnresolvedName ParseQualifiedName(ISQLParserContext reader)
        {
            // For s.t the list becomes [s, t]; a dot not followed by an identifier throws.
            List<string> list = new List<string>();
            do
            {
                if (reader.Match(typeof(Identifier)))
                {
                    list.Add(reader.Current.Value);
                    reader.Read();
                }
                else
                    throw new ParserSyntaxErrorException(reader.Location, "E2265-20: expected identifier for qualified-name.");
            } while (reader.Read(typeof(Dot)));

            return new UnresolvedName(list);
        }

        public static Bucket ParseColumnReferenceOrFunctionCall(ISQLParserContext reader)
        {
            Bucket bucket = null;
            List<Token> nameList;
            int state = 0;

            nameList = new List<Token>();
            while (true)
            {
                // Aggregate function name tokens are accepted as name parts alongside identifiers.
                if (false == (reader.Match<Identifier>() || reader.Match<IAggregateFunctionName>()))
                    throw new ParserUnexpectedTokenErrorException(reader);
                nameList.Add(reader.Current);
                reader.Read();
                if (reader.Match(typeof(Dot)))
                    reader.Read();
                else if (reader.Match(typeof(BracketOpen)))
                {
                    // Only an unqualified name can start a function call, so a.b( is rejected.
                    if (nameList.Count == 1)
                    {
                        bucket = ExpressionSyntax.ParseFunctionCall(nameList.Last(), reader);
                        break;
                    }
                    else
                        throw new ParserSyntaxErrorException(reader.Location,
                            "E4202-09: function [" + nameList.ToSeparatorList(".") + "] is not supported.");
                }
                else
                    break;
            }

            if (bucket == null)
            {
                // The parts are reversed so that the last part becomes the ColumnReference and the
                // part before it wraps it: a.b gives MemberExpression("a", ColumnReference(b)).
                nameList.Reverse();
                foreach (var name in nameList)
                {
                    if (state == 0)
                    {
                        bucket = new ColumnReference(name);
                        state = 1;
                    }
                    else if (state == 1)
                    {
                        bucket = new MemberExpression(name.Value, (ColumnReference)bucket);
                    }
                    else
                        throw new System.ArgumentException("E2049-51: qualified name format not supported.");
                }
            }
            return bucket;
        }

        public static FunctionIdentifier ParseFunctionName(string name)
        {
            // Compares the name case-insensitively with each FunctionIdentifier member name, so
            // convert matches CONVERT. With no match, FirstOrDefault yields
            // default(FunctionIdentifier), which is 0.
            return Enum.GetValues(typeof(FunctionIdentifier)).OfType<FunctionIdentifier>().Where(f => string.Compare(f.ToString(), name, true) == 0).FirstOrDefault();
        }
    }
}
