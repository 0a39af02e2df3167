/*
 * Conditional raise instruction for a DB_STATUS. Its balance of -1 records that it consumes one
 * value from the stack.
 */
using SQL2DB.Op.Abstract;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.Op.Errors
{
    [Opcode(OpcodeClass.Single, false)]
    class RaiseErrorIfTrue : RaiseErrorInstruction
    {
        #region Properties

        public override int Balance { get { return -1; } }

        #endregion

        #region Construction

        public RaiseErrorIfTrue(DB_STATUS status)
            : base(status)
        {
        }

        #endregion
    }
}
