/*
 * Parses a table reference with an optional alias: a qualified name, an optional AS, then an
 * identifier taken as the alias. "T AS x" and "T x" both set Name to x. AS with no identifier
 * after it throws.
 */
using SQL2DB.Exceptions;
using SQL2DB.Language.Queries;
using SQL2DB.LogicalSchema;
using SQL2DB.Tokens;

namespace SQL2DB.Language.Syntax
{
	class TableReferenceSyntax
	{
		public static ITableAlias ParseTableAlias(ISQLParserContext reader)
		{
			bool asfound = false;
			TableAlias result = new TableAlias(QualifiedNameSyntax.ParseQualifiedName(reader), TableAction.SELECT).WithPosition(reader);

			if (reader.Match<AS>())
			{
				asfound = true;
				reader.Read();
			}
			if (reader.Match<Identifier>())
			{
				result.Name = reader.Current.Value;
				reader.Read();
			}
			else if (asfound)
			{
				throw new ParserSyntaxErrorException(reader.Location, "E4196-14: expected table alias after 'AS'.");
			}

			return result;
		}
	}
}
