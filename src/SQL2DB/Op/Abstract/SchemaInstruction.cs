/*
 * Empty base class grouping schema instructions; it adds no state or behaviour to Instruction.
 */
using Common;
using SQL2DB.CodeGeneration;
using SQL2DB.LogicalSchema;
using SQL2DB.Interfaces;

namespace SQL2DB.Op.Abstract
{
    abstract class SchemaInstruction : Instruction
    {
        protected SchemaInstruction() : base()
        {
        }
    }
}
