/*
 * Variable access carrying a constant integer, with no stack effect.
 */
using SQL2DB.LogicalSchema;
using SQL2DB.Op.Abstract;

namespace SQL2DB.Op.Variables
{
    [Opcode]
    internal class VariableWrite : VariableAccessInstruction
    {
        public int Value { get; }
        public VariableWrite(IVariable variable, int value) : base(variable)
        {
            Value = value;
        }
        protected override string DecorateToString(string result)
        {
            return base.DecorateToString(result) + " := " + Value;
        }
        public override void Emit(Interfaces.IInstructionWriter writer)
        {
            // Only the low 8 bits go into the flags, e.g. 300 is written as 44. The flags are
            // written before the base encoding.
            writer.WriteFlags((byte)Value);
            base.Emit(writer);
        }
    }
}
