using SQL2DB.Exceptions;
using SQL2DB.Language.DML;
using SQL2DB.Language.ParserStates;
using SQL2DB.Tokens;

namespace SQL2DB.Language.Syntax
{
	class UpdateSyntax : QuerySyntax, ISQLSyntax
	{
		object ISQLSyntax.Parse(ISQLParserContext reader)
		{
			return Parse(reader);
		}

		/// <summary>
		/// Parses update statement.
		/// 
		///  UPDATE T SET A = 1, B = 2, C = 3
		///  FROM
		///    A
		///    JOIN B ON A.X = B.X
		///    JOIN C ON A.Y = C.Y
		///  WHERE
		///    A.X IN (1,2,3)
		/// 
		/// </summary>
		/// <param name="reader"></param>
		/// <returns></returns>
		public static object Parse(ISQLParserContext reader)
		{
			// The UPDATE keyword is optional; the target table follows directly.
			reader.Read<UPDATE>();
			var destinationtable = reader.ParseQualifiedName();

			UpdateStatement result = new(destinationtable);

			reader.ReadExpect<SET>();

			try
			{
				// The pushed statement is the outer statement for subqueries in SET values and
				// clauses; it is popped even on failure.
				reader.Push(new StatementElement(), result);

				// isupdate turns "col = expr" into column bindings instead of labelled
				// expressions.
				result.Values = ParseQueryResultList(reader, isupdate: true);
				ParseQueryClauses(reader, result);

				return result;

			} finally {
				reader.Pop();
			}
		}
	}
}
