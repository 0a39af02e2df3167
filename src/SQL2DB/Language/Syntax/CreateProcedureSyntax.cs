/*
 * Inherits all parsing from ProcedureSyntax and adds nothing.
 */
namespace SQL2DB.Language.Syntax;

class CreateProcedureSyntax : ProcedureSyntax
{
}
