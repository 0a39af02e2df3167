/*
 * Provides shared parsing for SELECT and UPDATE. ParseQueryResultList reads the comma-separated
 * output or assignment list. ParseQueryClauses reads the FROM, WHERE, GROUP and ORDER clauses into
 * a DataStatement. Both start at the reader's current position and advance past what they consume.
 */
using Newtonsoft.Json.Linq;
using SQL2DB.Exceptions;
using SQL2DB.Language.DML;
using SQL2DB.Language.Expressions;
using SQL2DB.Language.Procedures;
using SQL2DB.Language.Queries;
using SQL2DB.Language.Queries.Conditions;
using SQL2DB.Language.Statements.Abstract;
using SQL2DB.Tokens;
using System.Linq;
using System.Linq.Expressions;

namespace SQL2DB.Language.Syntax
{
	abstract class QuerySyntax
	{
		/// <summary>
		/// Parser for "x = source.y".
		/// </summary>
		/// <param name="reader"></param>
		/// <param name="supportwildcard"></param>
		/// <param name="isupdate"></param>
		/// <returns></returns>
		protected static ValueList ParseQueryResultList(ISQLParserContext reader, bool supportwildcard = false, bool isupdate = false)
		{
			// Each pass of the loop reads one list item, and the loop continues while the item is
			// followed by a comma.
			ValueList results = new ValueList();

			do
			{
				VariableReference variable = null;
				Token label=null;

				ColumnReference destinationcolumn = null;
				// A bare "*" adds a ColumnWildcard when wildcards are allowed. Parsing then
				// continues at the comma check, so "*, a" yields two items.
				if (reader.Read<Multiply>())
				{
					if (supportwildcard)
					{
						results.Add(new ColumnWildcard());
					}
					else
					{
						throw new ParserSyntaxErrorException(reader.Location, "E4203-06: wildcard not supported at this place.");
					}
				}
				else
				{
					// "@v = expr" becomes a VariableAssignment. If the variable is not followed by
					// "=", the token is put back and read again as the start of an ordinary
					// expression.
					if (reader.Match<VariableOrParameter>())
					{
						Token varname = reader.Read();
						if (reader.Read<Equality>())
						{
							variable = reader.ParseVariableReference(varname.Value);
						}
						else
						{
							reader.PutBack(varname);
						}
					}
					else if (reader.Match<Identifier>())
					{
						// For "x = expr" the identifier is kept as a label, and in an update it
						// also names the destination column. Without "=", the identifier is put
						// back and cleared, so it is parsed as part of the expression.
						label = reader.Read();
						if (reader.Read <Equality>())
						{
							if (isupdate)
							{
								destinationcolumn = new(label);
							}
						}
						else
						{
							reader.PutBack(label);
							label = null;
						}
					}

					var expression = reader.ParseExpression();

					// A trailing AS alias replaces any label read before "=".
					if (reader.Read<AS>())
					{
						label = reader.ReadExpect<Identifier>();
					}
					// The result is chosen in this order: variable assignment, then update column
					// binding, then a plain expression, wrapped in LabeledExpression when a label
					// exists. For example, "total = a + b" yields a LabeledExpression named total
					// in a select, and a ColumnValueBinding to column total in an update.
					if (variable is not null)
					{
						results.Add(new VariableAssignment(variable, expression));
					}
					else if(destinationcolumn is not null)
					{
						results.Add(new ColumnValueBinding(destinationcolumn, expression));
					}
					else
					{
						if (label is not null)
						{
							expression = new LabeledExpression(expression, label.Value);
						}
						results.Add(expression);
					}
				}
			} while (reader.Read<Comma>());
			return results;
		}

		protected static void ParseQueryClauses(ISQLParserContext reader, DataStatement statement)
		{
			// WHERE relations are gathered into an AllCondition, which is added to the statement
			// only when it holds at least one relation.
			AllCondition where = new();
			// Each clause is tested once, in the order FROM, WHERE, GROUP, ORDER, so the clauses
			// must appear in that order. A clause out of order is left unread for the caller.
			if (reader.Read<FROM>())
			{
				statement.AddTableSource(FromSyntax.Parse(reader));
			}
			if (reader.Read<WHERE>())
			{
				where.AddRelation(reader.ParseCondition());
			}
			if (reader.Read<GROUP>())
			{
				statement.SetGrouping(GroupBySyntax.ParseGroupByClause(reader));
			}
			if (reader.Read<ORDER>())
			{
				statement.SetOrdering(OrderBySyntax.ParseOrderByClause(reader));
			}
			if (where.Relations.Any())
			{
				statement.AddCondition(where);
			}
		}
	}
}
