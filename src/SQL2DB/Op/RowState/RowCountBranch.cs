/*
 * Branch to a label that is taken when the row-count limit is exceeded; it uses the inherited
 * relative-offset encoding.
 */
using System;
using System.Linq;
using SQL2DB.Interfaces;
using SQL2DB.Op.Flow;

namespace SQL2DB.Op.RowState
{
    [Opcode(OpcodeClass.Single, false)]
    class RowCountBranch : Branch
    {
        #region Construction

        public RowCountBranch(Label label) 
            : base(label)
        {
        }

        #endregion

        public static void EmitVMCode(ISourceCodeOutput emit)
        {
            // Jumps only when a limit is set and the current count is strictly greater: with a
            // limit of 10, row 10 falls through and row 11 jumps. With no limit set, the handler
            // raises a status instead.
            emit.EmitCode(@"if (c->IsRowCountLimit) {
                    // row-count limit exceeded?
                    if (c->RowCountLimit < c->CurrentRowCount)
                    {
                        // yes, branch
                        VmJump(c, ins);
                    }
                }
	            else
	            {
                    VmRaiseStatus(c, DB_E_ROWCOUNT_LIMIT_NOT_SET);
                }");
        }
    }
}
