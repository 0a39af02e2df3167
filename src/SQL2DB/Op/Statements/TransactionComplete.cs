/*
 * Statement instruction that writes Commit into the flags, 1 for true and 0 for false, after the
 * empty base encoding.
 */
using SQL2DB.Interfaces;

namespace SQL2DB.Op.Statements
{
    [Opcode]
    internal class TransactionComplete : StatementInstruction
    {
        public bool Commit { get; private set; }
        public TransactionComplete(bool commit) : base()
        {
            Commit = commit;
        }
        public override void Emit(IInstructionWriter writer)
        {
            base.Emit(writer);
            writer.WriteFlags((byte)(Commit ? 1 : 0));
        }
    }
}
