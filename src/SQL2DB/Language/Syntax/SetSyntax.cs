/*
 * Parses the tokens after SET in one of four forms: SET TRANSACTION ISOLATION ..., SET OPTION name
 * value, SET name value, or a variable assignment. The first and third forms are consumed and
 * return a SpecificStatement. The option form returns a SetOptionStatement, and the assignment
 * returns a SetStatement with a single VariableAssignment.
 */
using SQL2DB.Exceptions;
using SQL2DB.Language.Procedures;
using SQL2DB.Language.Queries;
using SQL2DB.Language.Statements;
using SQL2DB.Language.Statements.Abstract;
using SQL2DB.Language.Statements.Diagnostics;
using SQL2DB.Language.Statements.Options;
using SQL2DB.Language.Statements.Variables;
using SQL2DB.Language.Syntax;
using SQL2DB.Tokens;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace SQL2DB.Language.Syntax
{
	/// <summary>
	/// SQL standard SET statement parser.
	/// </summary>
	class SetSyntax : ISQLSyntax
	{
		/// <summary>
		/// Identifier token values are matched against this set by exact string comparison.
		/// </summary>
		static readonly HashSet<string> _isolationkeywords = new ( new[] { "isolation", "level", "serializable", "read", "committed", "uncommitted" });

		public object Parse(ISQLParserContext reader)
		{
			SetStatement result = new SetStatement();
			VariableReference variablename;
			Bucket evaluator;

			// SET TRANSACTION ISOLATION keyword
			if (reader.Current is TRANSACTION)
			{
				Identifier id;
				// Advances past TRANSACTION and then past each following identifier found in the
				// set. For example, "TRANSACTION ISOLATION LEVEL READ COMMITTED" stops at the
				// first token after COMMITTED, provided those words arrive as identifier tokens.
				do
				{
					reader.Read();
					id = reader.Current as Identifier;
				} while ((id is not null) && _isolationkeywords.Contains(id.Value));
				return new SpecificStatement(); // can ignore, read again, no difference.
			}

			if (reader.Current is OPTION)
			{
				reader.Read();
				string optionname;
				if (reader.Current is Identifier iname)
					optionname = iname.Value;
				else
					throw new ArgumentException($"E3075-10: SQL2DB option name [{reader.Current}] token not accepted.");
				// The value is taken from whatever token follows the name, without a type check,
				// and that token is then consumed.
				reader.Read();
				string value = reader.Current.Value;
				reader.Read();
				return new SetOptionStatement(optionname, value);
			}
			
			// Any other identifier form, such as a setting name followed by its value, consumes
			// exactly two tokens.
			if (reader.Current is Identifier)
			{
				reader.Read();
				reader.Read();
				return new SpecificStatement(); // can ignore, read again, no difference.
			}

			variablename = reader.ParseVariableReference();

			// An "=" is required after the variable, and the expression after it becomes the
			// assigned value.
			if (!reader.Match<Equality>())
			{
				throw new ParserSyntaxErrorException(reader.Location, "E2542-03: SQL statement SET expected '=' after variable name.");
			}
			reader.Read();

			evaluator = reader.ParseExpression();

			result.AddAssignment(new VariableAssignment(variablename, evaluator));

			return result;
		}
	}
}
