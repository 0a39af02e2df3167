/*
 * Declares the single-class schema read instruction, with no members.
 */
using SQL2DB.Op.Abstract;

namespace SQL2DB.Op.Schema
{
    [Opcode(OpcodeClass.Single, false)]
    class SchemaRead : SchemaInstruction
    {
    }
}
