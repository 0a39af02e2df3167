/*
 * Statement instruction naming a table and one of its indexes, emitted as a single data block.
 */
using SQL2DB.Interfaces;
using SQL2DB.LogicalSchema;
using System.IO;
using System.Linq;

namespace SQL2DB.Op.Statements
{
    [Opcode(OpcodeClass.Variable)]
    internal class DumpTable : StatementInstruction
    {
        public readonly ITableDefinition Table;
        public readonly int IndexNumber;
        public DumpTable(ITableDefinition table, int indexnumber)
        {
            Table = table;
            IndexNumber = indexnumber;
        }
        public override void Emit(IInstructionWriter writer)
        {
            base.Emit(writer);

            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            // BinaryWriter writes little-endian 16-bit values, so the block is 8 bytes: schema id,
            // table id, index number and a zero. Values above 32767 wrap when cast to short.
            bw.Write((short)Table.Schema.ID);
            bw.Write((short)Table.ID);
            bw.Write((short)IndexNumber);
            bw.Write((short)0);
            bw.Flush();

            writer.WriteData(ms.ToArray());
        }
    }
}
