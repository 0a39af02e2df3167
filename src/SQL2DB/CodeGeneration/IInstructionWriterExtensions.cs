/*
 * Packs the operands of a cursor-open instruction and of a variable-argument call into byte
 * arrays. Each array is handed to the instruction writer as one data block. Fields go out in the
 * order shown with no length prefix, so a reader must consume them in the same order and at the
 * same widths.
 */
using System.IO;
using SQL2DB.Interfaces;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.CodeGeneration
{
    static class IInstructionWriterExtensions
    {
        public static void WriteOpen(this IInstructionWriter writer, VM_CURSOR_OPEN open)
        {
            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms))
            {
                bw.Write(open.SchemaID);
                bw.Write(open.TableID);
                bw.Write(open.IndexNumber);
                bw.Write(open.StackIndex);
                // Flushing before ToArray makes sure every buffered byte has reached the memory
                // stream.
                bw.Flush();
                writer.WriteData(ms.ToArray());
            }
        }

        public static void WriteCall(this IInstructionWriter writer, VM_CALL_VARG argument)
        {
            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms))
            {
                bw.Write(argument.FunctionIdentifier);
                bw.Write(argument.ResultDataType);
                bw.Write(argument.ArgumentCount);
                bw.Flush();
                writer.WriteData(ms.ToArray());
            }
        }
    }
}
