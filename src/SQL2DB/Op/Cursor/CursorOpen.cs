/*
 * Opens a cursor over one table alias through a chosen index; every cursor operation refers back
 * to this instruction. The alias's table action fixes the cursor mode at construction. StackIndex,
 * Slot and Close can be set afterwards. Emit and CursorOperation both write StackIndex, so it must
 * be assigned before emitting. Emit writes the mode as a flags byte, followed by a record of
 * schema ID, table ID, index number and stack index.
 */
using SQL2DB.Interfaces;
using SQL2DB.LogicalSchema;
using SQL2DB.Op.Abstract;
using System;
using SQL2DB.CodeGeneration;
using System.Diagnostics.CodeAnalysis;
using SQL2DB.PhysicalSchema;
using SQL2DB.QueryPlanning;

namespace SQL2DB.Op.Cursor
{
    [Opcode(OpcodeClass.Variable, false)]
    class CursorOpen : CursorInstruction, ICursorAllocate
    {
        public readonly ITableAlias Alias;

        public ITableDefinition Table => this.Alias.Table;
        
        public IConstraint QueryIndex { get; }

        public int StackIndex { get; set; }

        public bool IsUpdateable { get; }
        public bool IsReverse { get; }
        public bool AllIndexes { get; }

        public CursorClose Close { get; set; }

        public int Slot { get; set; }

        public CursorOpen(ITableAlias table, IConstraint queryindex = null, bool reverse=false) : base()
        {
            this.Alias = table;
            // Only an UPDATE alias yields an updatable cursor.
            this.IsUpdateable = table.Action == TableAction.UPDATE;
            this.IsReverse = reverse;
            // Without an explicit index, the table's primary key is used.
            this.QueryIndex = queryindex ?? table.Table.PrimaryKey;
            // DELETE and UPDATE both open over all indexes. So an UPDATE alias gets AllIndexes and
            // Updateable, while a DELETE alias gets AllIndexes only.
            this.AllIndexes = table.Action == TableAction.DELETE || table.Action == TableAction.UPDATE;
        }

        protected  override string DecorateToString( string result) {
            // The text form starts with schema:table:index IDs padded to 24 characters, followed
            // by the names and the mode words.
            string number = ("<" + this.Table.Schema.ID + ":" + this.Table.ID + ":" + this.QueryIndex.IndexNumber + ">").PadRight(24);
            result += number;
            result += $"[{this.Table.Name}]";
            if (this.QueryIndex != null) {
                result += $"[{this.QueryIndex.Name}]";
            }
            if (this.IsUpdateable) {
                result += " updatable";
            }
            if (this.AllIndexes) {
                result += " all-indexes";
            }
            if (this.IsReverse) {
                result += " reverse";
            }
            return result;
        }

        public override void Emit(IInstructionWriter writer)
        {
            // A negative schema ID means none has been assigned yet, and it could not be stored in
            // the unsigned field below.
            if (this.Table.Schema.ID < 0) {
                throw new ArgumentException("E4231-13: schema ID required at this stage.");
            }
            // Flags accumulate by OR; for example, a reverse cursor on an UPDATE alias gets
            // AllIndexes | Updateable | Reverse.
            VM_CURSOR_FLAGS v = VM_CURSOR_FLAGS.None;
            if (this.AllIndexes) {
                v |= VM_CURSOR_FLAGS.AllIndexes;
            }
            if (this.IsUpdateable) {
                v |= VM_CURSOR_FLAGS.Updateable;
            }
            if (this.IsReverse) {
                v |= VM_CURSOR_FLAGS.Reverse;
            }
            writer.WriteFlags((byte)v);
            // The IDs and index number are cast to ushort and the stack index to short, so they
            // must fit those 16-bit ranges.
            VM_CURSOR_OPEN co = new VM_CURSOR_OPEN {
                SchemaID = ((ushort)this.Table.Schema.ID),
                TableID = ((ushort)this.Table.ID),
                IndexNumber = ((ushort)this.QueryIndex.IndexNumber),
                StackIndex = ((short)this.StackIndex)
            };
            writer.WriteOpen(co);
        }
    }
}
