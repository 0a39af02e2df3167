/*
 * Abstract base shared by the branch and call instructions; it adds nothing to Instruction.
 */
using SQL2DB.Language;

namespace SQL2DB.Op.Flow
{
    internal abstract class FlowInstruction : Instruction
    {
        protected FlowInstruction()
        {
        }
    }
}
