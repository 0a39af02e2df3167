/*
 * Instruction naming a table to drop. Emit identifies the table only by its schema id and table
 * id, with no definition data.
 */
using SQL2DB.CodeGeneration;
using SQL2DB.Interfaces;
using SQL2DB.LogicalSchema;
using SQL2DB.Op.Abstract;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.Op.Schema
{
    [Opcode(OpcodeClass.Variable, false)]
    class SchemaDropTable : SchemaInstruction
    {
        #region Properties

        /// <summary>
        /// Gets the table the instruction is to drop.
        /// </summary>
        public ITableDefinition Table { get; }

        #endregion

        #region Construction

        public SchemaDropTable(ITableDefinition table)
        {
            Table = table;
        }

        #endregion

        public override void Emit(IInstructionWriter writer)
        {
            // Both ids are narrowed to 16 bits and sent in a VM_CURSOR_OPEN record, leaving its
            // other fields at their defaults.
            writer.WriteOpen(new VM_CURSOR_OPEN()
            {
                SchemaID = (ushort)Table.Schema.ID,
                TableID = (ushort)Table.ID
            });
        }
    }
}
