/*
 * Fixed-arity function call instruction. It takes its argument count from the FunctionCall's
 * argument list, and emits that count as flags and the function ID as the index.
 */
using System;
using SQL2DB.Interfaces;
using SQL2DB.Diagnostics;
using SQL2DB.Language.Functions;

namespace SQL2DB.Op.Flow
{
    [Opcode(OpcodeClass.Single, false)]
    class Call : FlowInstruction
    {
        #region Properties

        public int ArgumentCount { get { return Function.Arguments.Count; } }

        /// <summary>
        /// Arguments are popped and one result is pushed, so a call with 3 arguments has a balance
        /// of 1 - 3 = -2.
        /// </summary>
        public override int Balance { get { return 1 - ArgumentCount; } }

        public FunctionCall Function { get; }

        #endregion

        #region Construction

        public Call(FunctionCall call)
        {
            Function = call;
        }

        #endregion

        protected override string DecorateToString(string result)
        {
            return base.DecorateToString(result) + Function.FunctionName;
        }

        public override void Emit(IInstructionWriter writer)
        {
            // The count must fit the single flags byte written below, so at most 127 arguments
            // pass this check.
            RuntimeChecking.Check(ArgumentCount < 128, "E4238-07: call argument count exceeded.");

            writer.WriteFlags((byte)ArgumentCount);
            writer.WriteIndex((int)Function.ID);
        }
    }
}
