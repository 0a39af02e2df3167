/*
 * Declares the instruction that begins a record, a single-class opcode with no members of its own.
 */
using System;
using System.Linq;
using SQL2DB.Interfaces;
using SQL2DB.Language;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.Op.Record
{
    [Opcode(OpcodeClass.Single, false)]
    class RecordBegin : RecordInstruction
    {
        #region Construction

        public RecordBegin()
        {
        }

        #endregion
    }
}
