/*
 * Reads a procedure name, which must be an identifier, and creates a VmProcedure for it bound to
 * the reader's engine. Any other token throws.
 */
using SQL2DB.Language.Procedures;
using SQL2DB.Tokens;
using System;

namespace SQL2DB.Language.Syntax
{
	class Vmsd0ProcedureSyntax : ISQLSyntax
	{
		public object Parse(ISQLParserContext reader)
		{
			if (!reader.Match<Identifier>())
				throw new Exception("E2125-10: expected identifier.");

			return new VmProcedure(reader.Engine, reader.Read().Value);
		}
	}
}
