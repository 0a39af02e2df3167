/*
 * Base for jumps aimed at a label. The target address is assigned after construction. Emit then
 * writes the offset from this instruction's own address to that target, or -1 while no target has
 * been assigned.
 */
using SQL2DB.Language;
using SQL2DB.Extensions;
using Common;
using SQL2DB.Interfaces;

namespace SQL2DB.Op.Flow
{
    internal abstract class Branch : FlowInstruction
    {
        #region Properties

        public Label Label { get; }

        /// <summary>
        /// Unresolved until a value is assigned.
        /// </summary>
        public int TargetAddress
        {
            get => _targetAddress;
            set
            {
                _targetAddress = value;
                // Any assignment marks the target as resolved, even an assignment of 0.
                _isTargetResolved = true;
            }
        }

        private int _targetAddress;
        private bool _isTargetResolved;

        #endregion

        #region Construction

        protected Branch(Label label)
        {
            Label = label;
        }

        #endregion

        protected override string DecorateToString(string result)
        {
            return result + Label.Tag;
        }

        public override void Emit(IInstructionWriter writer)
        {
            // A target that was never assigned is treated as unresolved.
            if (!_isTargetResolved)
            {
                writer.WriteIndex(-1);
            }
            else
            {
                // The offset is relative: a target at 120 seen from an instruction at address 100
                // is written as 20, and a backward target gives a negative offset.
                writer.WriteIndex(TargetAddress - Address);
            }
        }
    }
}
