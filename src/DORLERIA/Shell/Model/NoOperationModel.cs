/*
 * Does nothing: Parse ignores every token and Execute has an empty body, so the model can be
 * executed like any instruction without effect.
 */
using DORLERIA.Shell.Abstract;

using System.Collections.Generic;

namespace DORLERIA.Shell.Model
{
    internal class NoOperationModel : InstructionModel
    {

        public static NoOperationModel Parse(IEnumerable<string> tokens)
        {
            return new NoOperationModel();
        }

        public override void Execute(IInstructionContext ic)
        {
        }
    }
}
