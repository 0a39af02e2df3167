/*
 * Carries a table definition and emits it as one data block. A SchemaDataWriter serializes the
 * definition into a memory stream, and the whole stream is then written with no extra header.
 */
using System.IO;
using SQL2DB.Op.Abstract;
using SQL2DB.Interfaces;
using SQL2DB.Extensions;
using SQL2DB.Language;
using SQL2DB.LogicalSchema;
using SQL2DB.DataTypes.Abstract;
using SQL2DB.PhysicalSchema;


namespace SQL2DB.Op.Schema
{
    [Opcode(OpcodeClass.Variable, false)]
    class SchemaCreateTable : SchemaInstruction
    {
        private ITableDefinition Definition { get; }

        public SchemaCreateTable(ITableDefinition definition)
        {
            Definition = definition;
        }

        public override void Emit(IInstructionWriter writer)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                var sdw = new SchemaDataWriter(ms);
                sdw.Write(Definition);

                // ToArray returns every byte written to the stream, whatever the current stream
                // position is.
                writer.WriteData(ms.ToArray());
            }
        }
    }
}
