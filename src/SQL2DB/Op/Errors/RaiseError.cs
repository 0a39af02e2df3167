/*
 * Unconditional raise instruction for a fixed DB_STATUS.
 */
using SQL2DB.Interfaces;
using SQL2DB.Op.Abstract;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.Op.Errors
{
    [Opcode(OpcodeClass.Single, false)]
    public class RaiseError : RaiseErrorInstruction
    {
        #region Construction

        public RaiseError(DB_STATUS status)
            : base(status)
        {
        }

        #endregion

        public override void Emit(IInstructionWriter writer)
        {
            // Its only operand is the status code, written as an index.
            writer.WriteIndex((int)Status);
        }
    }
}
