/*
 * Parses a comma-separated list of column names, each optionally followed by DESC. Parsing stops
 * before the closing bracket and does not consume it.
 */
using SQL2DB.Language.Queries;
using SQL2DB.LogicalSchema;
using SQL2DB.Tokens;

namespace SQL2DB.Language.Syntax
{
	class UniqueColumnNameListSyntax
	{
		public ColumnNameList Parse(ISQLParserContext reader)
		{
			ColumnNameList result = new ColumnNameList();
			while (true)
			{
				ColumnName column;

				// Every item must start with an identifier, so an empty list "()" throws.
				if (reader.Match<Identifier>())
				{
					result.Add(column = new ColumnName(reader.Current.Value));
				}
				else
				{
					throw new Exceptions.ParserUnexpectedTokenErrorException(reader);
				}

				reader.Read();
				// sort order modifier
				if (reader.Current is DESC)
				{
					column.Order = SortOrder.Descending;
					reader.Read();
				}

				// After each item, a closing bracket ends the list, a comma continues it, and
				// anything else throws. For example, "a, b DESC)" gives a and b, with b marked
				// Descending.
				if (!reader.Match<BracketClose>())
				{
					if (reader.Read<Comma>())
						continue;
					else
						throw new Exceptions.ParserExpectedTokenErrorException(reader, new BracketClose());
				}
				break;
			}
			return result;
		}
	}
}
