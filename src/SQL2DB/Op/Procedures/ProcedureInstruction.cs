/*
 * Abstract base for procedure-level instructions; it adds nothing to Instruction.
 */
using SQL2DB.Language;

namespace SQL2DB.Op.Procedures
{
    internal abstract class ProcedureInstruction : Instruction
    {
        protected ProcedureInstruction()
        {
        }
    }
}
