/*
 * Stack instruction with no operands; its Balance of -1 records one removed stack entry.
 */
using System.Collections.Generic;

namespace SQL2DB.Op.Stack
{
    [Opcode]
    internal class Pop : StackInstruction
    {
        public override int Balance { get { return -1; } }
        public Pop() : base()
        {
        }
    }
}
