/*
 * Holds a shell command request: either raw command text or an instruction that is already built,
 * plus output and no-throw flags.
 */
using Common;
using Common.Stateful;
using DORLERIA.Shell.Abstract;

namespace DORLERIA.Shell.Data
{
    public class ShellCommandParameters
    {
        #region Properties

        public string?   CommandText;
        public IInstruction? Instruction;
        public bool          WantOutput;
        public bool          NoThrow;
    
        #endregion
    }
}
