/*
 * Abstract base that groups the stack instructions; it adds nothing to Instruction beyond its
 * type.
 */
using System.Collections.Generic;
using System.Collections.Immutable;

namespace SQL2DB.Op.Stack
{
    internal abstract class StackInstruction : Instruction
    {
        protected StackInstruction(): base()
        {
        }
    }
}
