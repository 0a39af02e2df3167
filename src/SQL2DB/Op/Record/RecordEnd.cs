/*
 * Declares the single-class instruction that ends a record, with no members of its own.
 */
using System;
using System.Linq;

namespace SQL2DB.Op.Record
{
    [Opcode(OpcodeClass.Single, false)]
    class RecordEnd : RecordInstruction
    {
    }
}
