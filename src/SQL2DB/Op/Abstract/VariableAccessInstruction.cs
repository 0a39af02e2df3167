/*
 * Base for instructions that address one variable. The text form appends the variable's name, and
 * Emit writes only its stack index, so StackIndex must be assigned before emitting.
 */
using SQL2DB.LogicalSchema;
using SQL2DB.Interfaces;

namespace SQL2DB.Op.Abstract
{
    abstract class VariableAccessInstruction : VariableInstruction
    {
        public VariableAccessInstruction(IVariable variable) : base(variable)
        {
        }

        protected override string DecorateToString(string result)
        {
            return base.DecorateToString(result) + this.Variable.Name;
        }

        public override void  Emit(IInstructionWriter writer)
        {
            writer.WriteIndex(this.Variable.StackIndex);
        }
    }
}
