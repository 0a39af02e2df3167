/*
 * Spooler instruction that encodes only the spooler's StackIndex. As an ICursorRelease it exposes
 * its SpoolerCreate as the matching ICursorAllocate.
 */
namespace SQL2DB.Op.Spooler
{
    [Opcode]
    internal class SpoolerClose : SpoolerSubsequentInstruction, ICursorRelease
    {
        ICursorAllocate ICursorRelease.Open => Open;

        public SpoolerClose(SpoolerCreate open) : base(open)
        {
        }
    }
}
