/*
 * Parses ALTER PROCEDURE exactly like procedure creation, then sets Replace on the resulting
 * Procedure.
 */
using SQL2DB.Language.Procedures;
using SQL2DB.Language.Schemas;
using SQL2DB.Language.Abstract;
using SQL2DB.Parser;

namespace SQL2DB.Language.Syntax
{
    class AlterProcedureSyntax : ProcedureSyntax
    {
        #region Protected Methods

        override protected void OnProcedureCreated(Procedure procedure)
        {
            procedure.Replace = true;
        }
        #endregion
    }
}
