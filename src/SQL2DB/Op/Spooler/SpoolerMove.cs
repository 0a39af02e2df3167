/*
 * Spooler instruction tied to its SpoolerCreate that pushes one value onto the stack.
 */
using System;
using System.Linq;

namespace SQL2DB.Op.Spooler
{
    [Opcode(OpcodeClass.Single, false)]
    class SpoolerMove : SpoolerSubsequentInstruction
    {
        public override int Balance { get { return 1; } }

        public SpoolerMove(SpoolerCreate open)
            : base(open)
        {
        }
    }
}
