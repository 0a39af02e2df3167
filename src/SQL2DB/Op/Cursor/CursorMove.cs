/*
 * Moves an opened cursor. Emit writes only the cursor's stack index inherited from
 * CursorOperation, and the balance is +1.
 */
using SQL2DB.CodeGeneration;
using SQL2DB.LogicalSchema;
using SQL2DB.Interfaces;
using System;
using SQL2DB.PhysicalSchema;
using SQL2DB.Factory;
using SQL2DB.QueryPlanning;
using SQL2DB.Op.Abstract;

namespace SQL2DB.Op.Cursor
{
    [Opcode(OpcodeClass.Single, false)]
    class CursorMove : CursorOperation
    {
        public override int Balance => 1;
 
        public CursorMove(CursorOpen cursor) : base(cursor)
        {
        }
    }
}
