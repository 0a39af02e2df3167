/*
 * Variable-argument function call instruction. The caller supplies the argument count and result
 * data type instead of taking them from the FunctionCall. Emit packs the function id, the result
 * type id and the argument count into one VM_CALL_VARG record. Balance is one result minus the
 * arguments, so 5 arguments give -4.
 */
using SQL2DB.CodeGeneration;
using SQL2DB.Interfaces;
using SQL2DB.PhysicalSchema;
using SQL2DB.Diagnostics;
using SQL2DB.Language;
using SQL2DB.Language.Functions;
using SQL2DB.LogicalSchema;
using SQL2DB.Extensions;

namespace SQL2DB.Op.Flow
{
    [Opcode(OpcodeClass.Variable, false)]
    class CallVarg : FlowInstruction
    {
        #region Properties

        public int ArgumentCount { get; }
        public override int Balance { get { return 1 - ArgumentCount; } }

        public FunctionCall Function { get; }

        public IDataType ReturnDataType { get; }
    
        #endregion

        #region Construction
        public CallVarg(FunctionCall call,
            IDataType returndt,
            int argumentcount)
        {
            Function = call;
            ArgumentCount = argumentcount;
            ReturnDataType = returndt;
        }

        #endregion

        /// <summary>
        /// ReturnDataType is dereferenced here and in Emit, so it must be non-null.
        /// </summary>
        protected override string DecorateToString(string result)
        {
            return base.DecorateToString(result) + 
                Function.FunctionName + 
                " (" + ArgumentCount.ToString() + 
                ", " + ReturnDataType.GetReparseableString() + ")";
        }

        public override void Emit(IInstructionWriter writer)
        {
            // The check runs before the count is narrowed to ushort, so 4095 is the largest count
            // that gets emitted.
            RuntimeChecking.Check(ArgumentCount < 4096, "E4238-07: call argument count exceeded.");

            // The function ID is narrowed to uint and the result type id to ushort.
            VM_CALL_VARG vmdata = new VM_CALL_VARG()
            {
                FunctionIdentifier = (uint)Function.ID,
                ResultDataType = (ushort)ReturnDataType.TypeID,
                ArgumentCount = (ushort)ArgumentCount
            };

            writer.WriteCall(vmdata);
        }
    }
}
