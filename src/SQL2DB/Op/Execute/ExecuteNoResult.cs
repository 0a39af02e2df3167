using SQL2DB.Interfaces;
using SQL2DB.Op.Abstract;

namespace SQL2DB.Op.Execute
{
    /// <summary>
    /// The stack effect comes from the base class. Nothing is pushed for a result.
    /// </summary>
    [Opcode(OpcodeClass.Variable, false)]
    public class ExecuteNoResult : ExecuteInstruction
    {
        #region Construction

        /// <summary>
        /// Initializes the instruction with procedure name and an optional argument count, if known during compile.
        /// </summary>
        /// <param name="procname">Name of procedure to call.</param>
        /// <param name="argcount">Count of arguments passed to the call.</param>
        public ExecuteNoResult(string procname, int argcount=0)
            : base(procname, argcount)
        {
        }
        #endregion
}
}
