/*
 * Procedure exit instruction that writes StackCount, set after construction, as its index operand.
 */
using SQL2DB.Interfaces;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.Op.Procedures
{
    [Opcode(OpcodeClass.Single, false)]
    class ProcedureLeave : ProcedureInstruction
    {
        #region Properties

        /// <summary>
        /// Negated, so leaving with a StackCount of 3 lowers the stack depth by 3.
        /// </summary>
        public override int Balance { get { return -StackCount; } }

        public int StackCount { get; set; }

        #endregion
        protected override string DecorateToString(string result)
        {
            return base.DecorateToString(result) + StackCount.ToString();
        }

        public override void Emit(IInstructionWriter writer)
        {
            writer.WriteIndex(StackCount);
        }
    }
}
