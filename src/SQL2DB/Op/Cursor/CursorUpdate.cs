/*
 * Updates through an opened cursor, emitting only the cursor's stack index inherited from
 * CursorOperation.
 */
using SQL2DB.Interfaces;
using System;
using SQL2DB.Op.Abstract;

namespace SQL2DB.Op.Cursor
{
    [Opcode(OpcodeClass.Single, false)]
    class CursorUpdate : CursorOperation
    {
        public CursorUpdate(CursorOpen cursor) : base(cursor)
        {
        }
    }
}
