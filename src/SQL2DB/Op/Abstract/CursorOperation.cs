/*
 * Base for instructions that act on a cursor already opened by a CursorOpen. It keeps that target,
 * adds its address in hex to the text form, and by default emits only the cursor's stack index.
 */
using SQL2DB.Op.Cursor;
using SQL2DB.Interfaces;
using System;
using SQL2DB.LogicalSchema;

namespace SQL2DB.Op.Abstract
{
    abstract class CursorOperation : CursorInstruction
    {
        public CursorOpen Cursor { get; }
        public CursorOperation(CursorOpen cursor) : base()
        {
            // A null cursor is rejected here, so Emit and DecorateToString can dereference it
            // without checks.
            this.Cursor = cursor ?? throw new ArgumentNullException("cursor");
        }

        protected override string DecorateToString( string result)
        {
            // The address is formatted as four hex digits, for example 26 shows as C[001A].
            result += $"C[{this.Cursor.Address.ToString("X4")}]";
            return  result;
        }
        public override void Emit(IInstructionWriter writer)
        {
            //simple indexing
            writer.WriteIndex(this.Cursor.StackIndex);
        }

    }
}
