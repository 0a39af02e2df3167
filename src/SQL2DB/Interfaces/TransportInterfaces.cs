/*
 * Contracts for encoding Instruction values. Encode returns an int and writes to an optional
 * Stream. The writer interfaces emit flags, type identifiers, indexes and raw data, and the NB
 * variant adds writes for variable-length integers and buffers.
 */
namespace SQL2DB.Interfaces
{
    public interface IInstructionEncoder
    {
        /// <summary>
        /// The Stream argument defaults to null, so Encode can be called with the instruction
        /// alone.
        /// </summary>
        public int Encode(SQL2DB.Op.Instruction ins, global::System.IO.Stream? s = null);
    }

    public interface IInstructionWriter
    {
        public void WriteFlags(byte flags);
        public void WriteType(SQL2DB.PhysicalSchema.DataTypeIdentifier dbtypeid, bool commandata = false);
        public void WriteIndex(int index);
        public void WriteData(byte[] data);
    }

    public interface IInstructionWriterNB : IInstructionWriter
    {
        public void WriteVarInteger(int ival);
        public void WriteVarBuffer(byte[] buffer);
    }
}
