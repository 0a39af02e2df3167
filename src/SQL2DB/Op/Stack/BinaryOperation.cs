/*
 * Stack instruction that applies a two-operand operator for a given data type. Balance is -1
 * because two operands are replaced by one result. Addition and CompareEqual build the common
 * cases. Emit writes the type id into the flags and the operator identifier as the index.
 */
using SQL2DB.Interfaces;
using SQL2DB.LogicalSchema;
using SQL2DB.LogicalSchema.Operators;
using SQL2DB.Diagnostics;

namespace SQL2DB.Op.Stack
{
    [Opcode]
    internal class BinaryOperation : StackInstruction
    {
        readonly IOperator Operator;
        readonly IDataType DataType;
        public override int Balance
        {
            get
            {
                return -1;
            }
        }
        public BinaryOperation(IOperator op, IDataType dt)
        {
            // DataType must be assigned before the check, because the check reads it. It rejects
            // both a type flagged undefined and the factory's UNDEFINED type id.
            DataType = dt;
            Operator = op;
            RuntimeChecking.Check(!DataType.IsUndefined && DataType.TypeID != Factory.DataTypeFactory.UNDEFINED.TypeID, "E4199-04: undefined data for binary operator.");
        }
        public static BinaryOperation Addition(IDataType type)
        {
            return new BinaryOperation(new ArithmeticAdditionOperator(), type);
        }
        public static BinaryOperation CompareEqual(IDataType type)
        {
            return new BinaryOperation(new CompareEqualityOperator() , type);
        }
        public override void Emit(IInstructionWriter writer)
        {
            // The cast keeps only the low 8 bits of the type id.
            writer.WriteFlags((byte)DataType.TypeID);
            writer.WriteIndex((int)Operator.GetIdentifier());
        }
        protected override string DecorateToString(string result)
        {
            return base.DecorateToString(result) + Operator.GetReparseableString();
        }
    }
}
