/*
 * Instruction with no operands; its Balance of -1 removes one stack entry.
 */
namespace SQL2DB.Op.Statements
{
    [Opcode]
    internal class Print : Instruction
    {
        public override int Balance { get { return -1; } }
        public Print() : base()
        {
        }
    }
}
