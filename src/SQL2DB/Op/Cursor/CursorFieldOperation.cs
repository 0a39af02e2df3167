/*
 * Base for cursor instructions that address one column of a cursor's current record. Emit picks
 * one of two encodings. If the writer also implements IInstructionWriterNB, it writes four
 * variable-length integers: the negated cursor stack index, the data class, the column id and the
 * type id. Otherwise it writes the data class as flags, then the stack index, then a fixed
 * four-byte data block. DataClass can be set only by subclasses, and it feeds both encodings and
 * the text form.
 */
using System;
using Common;
using SQL2DB.Op.Abstract;
using SQL2DB.Interfaces;
using SQL2DB.LogicalSchema;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.Op.Cursor
{
    /// <summary>
    /// Implements a cursor operation concerning a column within a table, and its value within the current record of the cursor.
    /// </summary>
    abstract class CursorFieldOperation : CursorOperation
    {
        #region Properties

        public IColumnDefinition Column { get; }

        public CursorDataClass DataClass { get; protected set; }

        #endregion

        #region Construction

        public CursorFieldOperation(CursorOpen cursor, IColumnDefinition column)
            : base(cursor)
        {
            // A null column is rejected here, so Emit and DecorateToString can dereference Column
            // without checks.
            Column = column ?? throw new ArgumentNullException();
        }

        #endregion

        public override void Emit(IInstructionWriter writer)
        {
            if (writer is IInstructionWriterNB iw2)
            {
                // The stack index is written negated, so a cursor at stack index 2 appears as -2
                // in this form.
                iw2.WriteVarInteger(-Cursor.StackIndex);
                iw2.WriteVarInteger((int)DataClass);
                iw2.WriteVarInteger(Column.ColumnId);
                iw2.WriteVarInteger((int)Column.DataType.TypeID);
            }
            else
            {
                writer.WriteFlags((byte)DataClass);
                writer.WriteIndex(Cursor.StackIndex);

                // Byte 0 is the low byte of the column id and byte 1 its high byte, so only its
                // low 16 bits are kept; column id 0x0102 becomes 02 01. Byte 2 holds the type id,
                // and byte 3 stays zero.
                byte[] buffer = new byte[4];
                int cid = Column.ColumnId;
                buffer[0] = (byte)(cid & 0xff);
                buffer[1] = (byte)((cid >> 8) & 0xff);

                // The type id is narrowed to its low byte.
                byte dt = (byte)(int)Column.DataType.TypeID;
                buffer[2] = dt;

                writer.WriteData(buffer);
            }
        }

        protected override string DecorateToString(string result)
        {
            string qname = Column.Table.Name.SQLIDQuote() + "." + Column.Name.SQLIDQuote();

            return base.DecorateToString(result) + " " + Column.ColumnId.ToString() + " " + qname + " (" + DataClass.ToString() + ")";
        }
    }
}
