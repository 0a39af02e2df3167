/*
 * Stack instruction that applies a one-operand operator for a data type; Balance is 0 because the
 * result replaces the operand. It encodes like BinaryOperation, with the low byte of the type id
 * in the flags and the operator identifier as the index. Unlike BinaryOperation, its constructor
 * runs no undefined-type check.
 */
using SQL2DB.Interfaces;
using SQL2DB.LogicalSchema;
using System.Collections.Generic;

namespace SQL2DB.Op.Stack
{
    [Opcode]
    internal class UnaryOperation : StackInstruction
    {
        public Operator Operator { get; }
        public IDataType DataType { get; }
        public override int Balance { get { return 0; } }
        public UnaryOperation(Operator op, IDataType dt)
        {
            Operator = op;
            DataType = dt;
        }
        public override void Emit(IInstructionWriter writer)
        {
            writer.WriteFlags((byte)DataType.TypeID);
            writer.WriteIndex((int)Operator.GetIdentifier());
        }
        protected override string DecorateToString(string result)
        {
            return base.DecorateToString(result) + Operator.GetReparseableString();
        }
    }
}
