/*
 * Empty common base for instructions that work on cursors; it adds nothing to Instruction.
 */
using SQL2DB.CodeGeneration;
using SQL2DB.LogicalSchema;
using SQL2DB.Op.Cursor;

namespace SQL2DB.Op.Abstract
{
    abstract class CursorInstruction : Instruction
    {
        protected CursorInstruction() : base()
        {
        }
    }
}
