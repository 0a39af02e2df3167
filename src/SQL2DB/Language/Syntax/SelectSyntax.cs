/*
 * Parses a SELECT. It picks the statement kind from the enclosing data statement and keeps the new
 * statement on the reader's element stack while its parts are read. It then fills in the optional
 * TOP limit, the result list and the query clauses.
 */
using SQL2DB.Exceptions;
using SQL2DB.Language.DQL;
using SQL2DB.Language.ParserStates;
using SQL2DB.Language.Statements.Abstract;
using SQL2DB.Tokens;
using System.Linq;

namespace SQL2DB.Language.Syntax
{
	class SelectSyntax : QuerySyntax, ISQLSyntax
	{
		object ISQLSyntax.Parse(ISQLParserContext reader)
		{
			return Parse(reader);
		}

		public static DataQueryStatement Parse(ISQLParserContext reader, bool isquantified = false, bool fromexpression = false)
		{
			DataQueryStatement statement;
			// When the first entry of the element stack is a DataStatement, a quantified or
			// expression subselect is bound to it. Otherwise the flags are set on a plain
			// SelectStatement.
			var outerstatement = reader.StackElements.FirstOrDefault() as DataStatement;
			 
			if (outerstatement != null)
			{
				if (isquantified)
					statement = new QuantifiedSelectStatement(outerstatement);
				else if (fromexpression)
					statement = new ExpressionSelectStatement(outerstatement);
				else
					statement = new SelectStatement();
			}
			else
			{
				statement = new SelectStatement();
				if (isquantified)
					statement.SetQuantified();
				else if (fromexpression)
					statement.SetIsExpression();
			}

			try {
				// Pushing makes this statement the enclosing one for nested selects. The finally
				// block pops it even when parsing throws, which keeps the stack balanced.
				reader.Push(new StatementElement(), statement);

				if (reader.Match<TOP>())
				{
					reader.Read();
					// TOP takes either a number literal, as in TOP 10, or a bracketed expression,
					// as in TOP (@n).
					if (reader.Match<Number>())
					{
						statement.RowCountLimit = ConstantSyntax.Parse(reader);
					}
					else if (reader.Read<BracketOpen>())
					{
						statement.RowCountLimit = reader.ParseExpression();
						reader.Read<BracketClose>();
					}
					else
					{
						throw new ParserSyntaxErrorException(reader.Location, "E4188-25: expected number or bracket after TOP.");
					}
				}

				// The select list allows wildcards.
				statement.Values = ParseQueryResultList(reader, true);
				ParseQueryClauses(reader, statement);
			} finally {
				reader.Pop();
			}

			return statement;

		}
	}
}
