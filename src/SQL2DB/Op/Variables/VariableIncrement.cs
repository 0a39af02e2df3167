/*
 * Variable access with no stack effect; its encoding comes entirely from
 * VariableAccessInstruction.
 */
using SQL2DB.LogicalSchema;
using SQL2DB.Op.Abstract;

namespace SQL2DB.Op.Variables
{
    [Opcode]
    internal class VariableIncrement : VariableAccessInstruction
    {
        public VariableIncrement(IVariable variable) : base(variable)
        {
        }
    }
}
