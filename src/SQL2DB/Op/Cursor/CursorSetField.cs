/*
 * Sets one column through an opened cursor and stores the data class on the CursorFieldOperation
 * base; its balance is -1.
 */
using SQL2DB.Interfaces;
using SQL2DB.LogicalSchema;
using SQL2DB.Parser;
using System;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.Op.Cursor
{
    [Opcode(OpcodeClass.Double, false)]
    class CursorSetField : CursorFieldOperation
    {
        public override int Balance => -1;
        public CursorSetField(CursorOpen cursor, IColumnDefinition column, CursorDataClass cls) : base(cursor, column)
        {
            this.DataClass = cls;
        }


    }

}
