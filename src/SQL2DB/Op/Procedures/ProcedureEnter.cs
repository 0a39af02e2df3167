/*
 * Procedure entry instruction whose only operand is CursorCount, which is set after construction
 * and written as the index.
 */
using SQL2DB.Interfaces;

namespace SQL2DB.Op.Procedures
{
    [Opcode(OpcodeClass.Single, false)]
    class ProcedureEnter : ProcedureInstruction
    {
        #region Properties

        /// <summary>
        /// Balance equals CursorCount, so entering with 2 cursors raises the stack depth by 2.
        /// </summary>
        public override int Balance { get { return CursorCount; } }

        public int CursorCount { get; set; }

        #endregion

        #region Construction

        public ProcedureEnter()
        {
        }

        #endregion
        protected override string DecorateToString(string result)
        {
            return base.DecorateToString(result) + CursorCount.ToString();
        }

        public override void Emit(IInstructionWriter writer)
        {
            writer.WriteIndex(CursorCount);
        }
    }
}
