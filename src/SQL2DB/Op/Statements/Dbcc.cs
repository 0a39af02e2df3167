/*
 * Statement instruction carrying an integer code. The base Emit writes nothing, so the encoding is
 * just the code, written as the index.
 */
using SQL2DB.Interfaces;

namespace SQL2DB.Op.Statements
{
    [Opcode]
    internal class Dbcc : StatementInstruction
    {
        public int Code { get; private set; }
        public Dbcc(int code) : base()
        {
            Code = code;
        }
        public override void Emit(IInstructionWriter writer)
        {
            base.Emit(writer);
            writer.WriteIndex(Code);
        }
    }
}
