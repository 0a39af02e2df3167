/*
 * Variable access whose Balance of -1 records one value taken from the stack; its encoding comes
 * from VariableAccessInstruction.
 */
using SQL2DB.LogicalSchema;
using SQL2DB.Op.Abstract;

namespace SQL2DB.Op.Variables
{
    [Opcode]
    internal class VariableSet : VariableAccessInstruction
    {
        public override int Balance { get { return -1; } }
        public VariableSet(IVariable variable) : base(variable)
        {
        }
    }
}
