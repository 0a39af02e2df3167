/*
 * Declares the double-class instruction that reads a column of the cursor's current record and
 * leaves one value on the stack, as its balance of 1 records.
 */
using System;
using SQL2DB.Language;
using SQL2DB.Op.Abstract;
using SQL2DB.LogicalSchema;
using SQL2DB.PhysicalSchema;
using Common;
using SQL2DB.Diagnostics;

namespace SQL2DB.Op.Cursor
{
    [Opcode(OpcodeClass.Double, false)]
    class CursorGetField : CursorFieldOperation
    {
        #region Properties

        public override int Balance { get { return 1; } }

        #endregion

        #region Construction
        public CursorGetField(CursorOpen cursor, IColumnDefinition column)
            : base(cursor, column)
        {
        }
        #endregion
    }
}
