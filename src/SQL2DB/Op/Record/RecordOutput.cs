/*
 * Record output instruction that pops one value per field of the given header, so a three-field
 * header gives a balance of -3.
 */
using System;
using System.Linq;

namespace SQL2DB.Op.Record
{
    [Opcode(OpcodeClass.Single, false)]
    class RecordOutput : RecordInstruction
    {
        public override int Balance { get; }

        public RecordOutput(RecordSetHeader header)
        {
            Balance = -header.Fields.Length;
        }
    }
}
