/*
 * Parses a REFERENCES clause: a qualified table name, then a bracketed list of column names, each
 * of which is added to the ReferenceKey.
 */
using SQL2DB.Tokens;
using System.ComponentModel.Design;
using SQL2DB.Exceptions;
using SQL2DB.Language.Constraints;
using SQL2DB.LogicalSchema;
using SQL2DB.Language;

namespace SQL2DB.Language.Syntax
{
	class ReferenceKeySyntax
	{
		public ReferenceKey Parse(ISQLParserContext reader)
		{
			// REFERENCES is consumed only if it is present, and its absence is not an error.
			reader.Read<REFERENCES>();
			var key = new ReferenceKey();
			key.TableName = reader.ParseQualifiedName();

			// The opening bracket is required. UniqueColumnNameListSyntax stops before the closing
			// bracket, so that bracket is read here and is also required.
			if (!reader.Read(typeof(BracketOpen)))
			{
				throw new ParserUnexpectedTokenErrorException(reader);
			}

			var columns = new UniqueColumnNameListSyntax().Parse(reader);
			foreach (var column in columns)
			{
				key.AddObject(column);
			}

			if (!reader.Read(typeof(BracketClose)))
			{
				throw new ParserExpectedTokenErrorException(reader, new BracketClose());
			}

			return key;
		}
	}
}
