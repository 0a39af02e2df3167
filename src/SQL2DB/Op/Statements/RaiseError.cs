/*
 * Instruction with no operands, no stack effect and the default empty encoding.
 */
using SQL2DB.Interop;

namespace SQL2DB.Op.Statements
{
    [Opcode]
    internal class RaiseError: Instruction
    {
        public RaiseError() : base()
        {
        }
    }
}
