/*
 * Inserts through an opened cursor, with a data class that defaults to Insert.
 */
using System;
using SQL2DB.Interfaces;
using SQL2DB.PhysicalSchema;
using SQL2DB.Op.Abstract;

namespace SQL2DB.Op.Cursor
{
    [Opcode(OpcodeClass.Single, false)]
    class  CursorInsert : CursorOperation
    {
        public CursorDataClass DataClass { get; }
        public CursorInsert(CursorOpen cursor, CursorDataClass cls = CursorDataClass.Insert) : base(cursor)
        {
            this.DataClass = cls;
        }

        public override void Emit(IInstructionWriter writer)
        { 
            // The data class goes first as the flags byte; the base then writes the cursor's stack
            // index.
            writer.WriteFlags((byte)this.DataClass);
            base.Emit(writer);
        }
    }
}
