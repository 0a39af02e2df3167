/*
 * Statement instruction with no operands, no stack effect and an empty encoding.
 */
namespace SQL2DB.Op.Statements
{
    [Opcode]
    internal class TransactionBegin : StatementInstruction
    {
        public TransactionBegin() : base()
        {
        }
    }
}
