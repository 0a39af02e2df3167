/*
 * Positions an opened cursor, either exactly or not. The exact choice is emitted as flag byte 1 or
 * 0 before the cursor's stack index, and shown as " (Exact)" in the text form.
 */
using SQL2DB.Interfaces;
using System;
using SQL2DB.LogicalSchema;
using SQL2DB.QueryPlanning;
using SQL2DB.Op.Abstract;

namespace SQL2DB.Op.Cursor
{
    [Opcode(OpcodeClass.Single, false)]
    class CursorSelect : CursorOperation
    {
        public bool Exact { get; }
        public CursorSelect(CursorOpen cursor, bool exact) : base(cursor)
        {
            this.Exact = exact;
        }

        public override void Emit(IInstructionWriter writer)
        {
            // Replaces the base Emit entirely, writing the flag ahead of the stack index that the
            // base would write on its own.
            writer.WriteFlags((byte)(this.Exact ? 1 : 0));
            writer.WriteIndex(this.Cursor.StackIndex);
        }

        protected  override string DecorateToString( string result) {
            return base.DecorateToString(result) + (this.Exact ? " (Exact)" : "");
        }
    }
}
