/*
 * Instruction with no operands whose opcode attribute marks it output-only.
 */
namespace SQL2DB.Op.Statements
{
    [Opcode(outputonly: true)]
    internal class StatementCompleted : Instruction
    {
        public StatementCompleted() : base() { }
    }
}
