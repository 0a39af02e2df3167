/*
 * Procedure call instruction that behaves like its base, but adds one to the stack balance for the
 * result value it leaves.
 */
using SQL2DB.Interfaces;

namespace SQL2DB.Op.Execute
{
    [Opcode(OpcodeClass.Variable, false)]
    public class ExecuteWithResult : Op.Abstract.ExecuteInstruction
    {
        #region Properties

        public override int Balance => base.Balance + 1;

        #endregion

        #region Construction

        public ExecuteWithResult(string procname, int argcount=0) 
            : base(procname, argcount)
        {
        }

        #endregion
    }
}
