/*
 * Variable access whose Balance of 1 records one pushed value; its encoding comes from
 * VariableAccessInstruction.
 */
using SQL2DB.LogicalSchema;
using SQL2DB.Op.Abstract;

namespace SQL2DB.Op.Variables
{
    [Opcode]
    internal class VariableGet : VariableAccessInstruction
    {
        public override int Balance { get { return 1; } }
        public VariableGet(IVariable variable) : base(variable)
        {
        }
    }
}
