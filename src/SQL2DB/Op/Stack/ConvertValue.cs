/*
 * Stack instruction that holds a target data type and writes its id through WriteType; Balance
 * stays 0. StatementGenerator emits it after a value only when that value's type id differs from
 * the target's.
 */
using Common;
using SQL2DB.Interfaces;
using SQL2DB.LogicalSchema;
using System.Collections.Generic;

namespace SQL2DB.Op.Stack
{
    [Opcode]
    internal class ConvertValue : StackInstruction
    {
        IDataType ToDataType { get; }
        public ConvertValue(IDataType to) : base()
        {
            ToDataType = to;
        }
        protected override string DecorateToString(string result)
        {
            return base.DecorateToString(result) + ToDataType.TypeName;
        }
        public override void Emit(IInstructionWriter writer)
        {
            writer.WriteType(ToDataType.TypeID);
        }
    }
}
