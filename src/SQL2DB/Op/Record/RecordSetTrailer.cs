/*
 * Declares the record set trailer, a double-class instruction with no members beyond its base.
 */
using System;
using SQL2DB.Interfaces;

namespace SQL2DB.Op.Record
{
    [Opcode(OpcodeClass.Double, true)]
    class RecordSetTrailer : RecordInstruction
    {
        #region Construction
        public RecordSetTrailer()
        {
        }

        #endregion
    }
}
