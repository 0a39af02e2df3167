/*
 * Parses RAISERROR(message, severity, state) into a RaiserrorStatement: a quoted message and two
 * integers, separated by commas inside brackets.
 */
using SQL2DB.Language.Statements.Flow;
using SQL2DB.Tokens;
using System;

namespace SQL2DB.Language.Syntax
{
	class RaiserrorSyntax : ISQLSyntax
	{
		public object Parse(ISQLParserContext pc)
		{
			pc.ReadBracketOpen();
			var message = pc.ReadExpect<QuotedString>().Value;
			pc.ReadExpect<Comma>();
			int severity = ReadInt(pc);
			pc.ReadExpect<Comma>();
			int state = ReadInt(pc);
			pc.ReadBracketClose();
			return new RaiserrorStatement(message, severity, state);
		}

		/// <summary>
		/// Reads a Number token and converts it with int.TryParse. "16" gives 16, while a value
		/// with a fraction or outside the int range throws ArgumentException.
		/// </summary>
		private static int ReadInt(ISQLParserContext pc)
		{
			var w = pc.ReadExpect<Number>();
			if (!int.TryParse(w.Value, out int severity))
				throw new ArgumentException("E4801-09: RAISERROR expected integer argument.");
			return severity;
		}
	}
}
