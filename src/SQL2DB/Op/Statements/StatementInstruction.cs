/*
 * Abstract base for statement instructions; it adds nothing to Instruction beyond its type.
 */
using SQL2DB.Interfaces;

namespace SQL2DB.Op.Statements
{
    internal abstract class StatementInstruction : Instruction
    {
        protected StatementInstruction()
        {
        }
    }
}
