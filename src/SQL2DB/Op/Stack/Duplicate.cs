/*
 * Stack instruction with no operands; its Balance of 1 records one added stack entry.
 */
using System.Collections.Generic;

namespace SQL2DB.Op.Stack
{
    [Opcode]
    internal class Duplicate : StackInstruction
    {
        public override int Balance { get { return 1; } }
        public Duplicate() : base()
        {
        }
    }
}
