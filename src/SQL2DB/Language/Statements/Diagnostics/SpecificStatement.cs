/*
 * Statement whose Emit produces no operations, so it adds nothing to the emitted code.
 */
using Common.Data;
using SQL2DB.Language.Statements.Abstract;
using SQL2DB.LogicalSchema;
using SQL2DB.Op.Statements;

namespace SQL2DB.Language.Statements.Diagnostics
{
    class SpecificStatement : Statement
    {
        public override void Emit(StatementContext context)
        {
          
        }
    }
}
