/*
 * Spooler sort instruction bound to its SpoolerCreate, with no members.
 */
using System;

namespace SQL2DB.Op.Spooler
{
    [Opcode(OpcodeClass.Single, false)]
    class SpoolerSort : SpoolerSubsequentInstruction
    {
        public SpoolerSort(SpoolerCreate open)
            : base(open)
        {
        }
    }
}
