/*
 * Record instruction that consumes one stack value, as its balance of -1 records.
 */
using System;
using System.Linq;

namespace SQL2DB.Op.Record
{
    [Opcode(OpcodeClass.Single, false)]
    class OutputSetField : RecordInstruction
    {
        public override int Balance { get { return -1; } }
    }
}
