/*
 * Declares the variable-class record select instruction, which adds no members of its own.
 */
using SQL2DB.Interfaces;
using SQL2DB.Language;
using SQL2DB.LogicalSchema;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.Op.Record
{
    [Opcode(OpcodeClass.Variable, false)]
    class RecordSelect : RecordInstruction
    {
    }
}
