/*
 * Instruction with no operands; it leaves the stack unchanged and keeps the empty base encoding.
 */
namespace SQL2DB.Op.Statements
{
    [Opcode]
    internal class TraceControl : Instruction
    {
        public TraceControl() : base()
        {
        }
    }
}
