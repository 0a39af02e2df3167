/*
 * Public instruction with no operands; it derives directly from Instruction and leaves stack depth
 * unchanged.
 */
using SQL2DB.Op.Statements;

namespace SQL2DB.Op.Statements
{
    [Opcode]
    public class Go : Instruction
    {
        public Go()
        {
        }
    }
}
