/*
 * Abstract base for row-count instructions; it adds nothing to Instruction.
 */
using SQL2DB.Interfaces;
using SQL2DB.Op.Flow;

namespace SQL2DB.Op.RowState
{
    abstract class RowCountIndication : Instruction
    {
        protected RowCountIndication()
        {
        }
    }
}
