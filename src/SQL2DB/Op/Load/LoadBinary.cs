/*
 * Pushes a byte-array literal. Emit writes the type id together with the command-data flag,
 * followed by the raw bytes.
 */
using System.IO;
using SQL2DB.DataTypes;
using SQL2DB.DataTypes.Abstract;
using SQL2DB.Language;
using SQL2DB.Extensions;
using Common;
using SQL2DB.Factory;
using SQL2DB.Interfaces;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.Op.Load
{
    [Opcode(OpcodeClass.Variable, false)]
    public class LoadBinary : LoadInstruction
    {
        #region Properties

        private byte[] BinaryValue { get; }

        public override string StringValue { get { return "(binary data)"; } }

        #endregion

        #region Construction

        public LoadBinary(byte[] bval)
        {
            // By default the bytes are typed as BINARY through the factory.
            _dt = DataTypeFactory.Create(DataTypeIdentifier.BINARY);
            BinaryValue = bval;
        }

        /// <summary>
        /// Runs the one-argument constructor first and then replaces the BINARY type, so the caller
        /// can tag the bytes with another data type.
        /// </summary>
        public LoadBinary(DataType dt, byte[] bval)
            : this(bval)
        {
            _dt = dt;
        }

        #endregion

        public override void Emit(IInstructionWriter writer)
        {
            writer.WriteType(DataType.TypeID, IsCommandData);
            writer.WriteData(BinaryValue);
        }
    }
}
