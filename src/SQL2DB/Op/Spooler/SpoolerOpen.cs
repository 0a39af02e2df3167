/*
 * Spooler open instruction bound to a SpoolerCreate, with no members of its own.
 */
using System;
using System.Linq;

namespace SQL2DB.Op.Spooler
{
    [Opcode(OpcodeClass.Single, false)]
    class SpoolerOpen : SpoolerSubsequentInstruction
    {
        #region Construction

        public SpoolerOpen(SpoolerCreate open)
            : base(open)
        {
        }

        #endregion
    }
}
