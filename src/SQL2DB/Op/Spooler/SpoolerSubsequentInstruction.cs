/*
 * Base for instructions that act on a spooler opened by a SpoolerCreate. A null opener is rejected
 * at construction, and each instruction encodes the opener's StackIndex.
 */
using System;

namespace SQL2DB.Op.Spooler
{
    internal abstract class SpoolerSubsequentInstruction : SpoolerInstruction
    {
        public SpoolerCreate Open { get; protected set; }
        public SpoolerSubsequentInstruction(SpoolerCreate open) : base()
        {
            if (open == null)
            {
                throw new ArgumentNullException();
            }
            Open = open;
        }
        public override void Emit(Interfaces.IInstructionWriter writer)
        {
            writer.WriteIndex(Open.StackIndex);
        }
        protected override string DecorateToString(string result)
        {
            // The opener's Address is shown as at least four hex digits, e.g. 26 gives S[001A]. An
            // unassigned Address of -1 prints as S[FFFFFFFF].
            return result + "S[" + Open.Address.ToString("X4") + "]";
        }
    }
}
