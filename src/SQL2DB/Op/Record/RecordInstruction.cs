/*
 * Abstract base for record instructions; it adds nothing to Instruction.
 */
using SQL2DB.Interfaces;

namespace SQL2DB.Op.Record
{
    abstract class RecordInstruction : Instruction
    {
        #region Construction

        protected RecordInstruction()
        {
        }
        #endregion
    }
}
