/*
 * Carries a schema definition and emits it as one data block. A SchemaDataWriter serializes the
 * schema into a memory stream, and the stream's contents are then written.
 */
using System.IO;
using SQL2DB.Op.Abstract;
using SQL2DB.Interfaces;
using SQL2DB.PhysicalSchema;
using SQL2DB.LogicalSchema;

namespace SQL2DB.Op.Schema
{
    [Opcode(OpcodeClass.Variable, false)]
    class SchemaCreateSchema : SchemaInstruction
    {
        private ISchema Schema { get; }

        public SchemaCreateSchema(ISchema schema)
        {
            Schema = schema;
        }

        public override void Emit(IInstructionWriter writer)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                SchemaDataWriter sdw = new SchemaDataWriter(ms);
                sdw.Write(Schema);

                // ToArray copies the whole stream regardless of its position, so every serialized
                // byte is included.
                writer.WriteData(ms.ToArray());
            }
        }
    }
}
