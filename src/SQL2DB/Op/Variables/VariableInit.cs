/*
 * Reserves storage for a variable and records one pushed entry. The byte count is the type's fixed
 * part plus its maximum length, e.g. 4 and 8 give 12. Emit writes the type id, marked when the
 * variable is an IParameter, then the byte count as the index.
 */
using SQL2DB.LogicalSchema;
using SQL2DB.Op.Abstract;

namespace SQL2DB.Op.Variables
{
    [Opcode]
    internal class VariableInit : VariableInstruction
    {
        public IDataType DataType { get; }
        public int BytesReserved { get; }
        public override int Balance { get { return 1; } }
        public VariableInit(IVariable v) : base(v)
        {
            DataType = Variable.DataType;
            BytesReserved = DataType.FixedPartLength + DataType.MaximumLength;
        }
        protected override string DecorateToString(string result)
        {
            // Listing columns: the name padded to 30 characters, the type name to 20, and the byte
            // count right-aligned in 12.
            var a = Variable.Name.PadRight(30) + Variable.DataType.TypeName.PadRight(20);
            a += (BytesReserved.ToString() + " bytes").PadLeft(12);
            a += "[" + Variable.GetType().Name + "]";
            return base.DecorateToString(result) + a;
        }
        public override void Emit(Interfaces.IInstructionWriter writer)
        {
            writer.WriteType(DataType.TypeID, Variable is IParameter);
            writer.WriteIndex(BytesReserved);
        }
    }
}
