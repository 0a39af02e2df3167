/*
 * Emit writes the IMAGE type id with the command-data flag, then the raw bytes.
 */
using SQL2DB.Factory;
using SQL2DB.Interfaces;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.Op.Load
{
    /// <summary>
    /// Pushes raw bytes typed as IMAGE.
    /// </summary>
    [Opcode(OpcodeClass.Variable, false)]
    public class LoadImage : LoadInstruction
    {
        private byte[] ImageValue { get; }

        /// <summary>
        /// A fixed text stands in for the bytes wherever the value is shown as a string.
        /// </summary>
        public override string StringValue { get { return "(image data)"; } }

        public LoadImage(byte[] bval)
        {
            _dt = DataTypeFactory.Create(DataTypeIdentifier.IMAGE);
            ImageValue = bval;
        }

        public override void Emit(IInstructionWriter writer)
        {
            writer.WriteType(DataType.TypeID, IsCommandData);
            writer.WriteData(ImageValue);
        }
    }
}
