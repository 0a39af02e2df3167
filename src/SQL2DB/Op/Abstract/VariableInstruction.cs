/*
 * Base holding the variable an instruction targets; the reference is fixed in the constructor and
 * read-only afterwards.
 */
using Common;
using SQL2DB.LogicalSchema;
using SQL2DB.Interfaces;

namespace SQL2DB.Op.Abstract
{
    abstract class VariableInstruction : Instruction
    {
        public IVariable Variable { get; }

        public VariableInstruction(IVariable variable) : base()
        {
            this.Variable = variable;
        }
    }
}
