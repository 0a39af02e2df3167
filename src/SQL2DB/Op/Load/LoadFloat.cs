/*
 * Pushes a double literal, written as the FLOAT type id followed by the value's raw 8 bytes.
 * StringValue formats the number with the current culture.
 */
using System;
using System.Text;
using SQL2DB.Language;
using SQL2DB.Extensions;
using Common;
using SQL2DB.Interfaces;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.Op.Load
{
    [Opcode(OpcodeClass.Variable, false)]
    public class LoadFloat : LoadInstruction
    {
        #region Properties

        private double FloatValue { get; }

        public override string StringValue { get { return FloatValue.ToString(); } }

        #endregion

        #region Construction

        public LoadFloat(double f)
        {
            FloatValue = f;
        }

        #endregion

        public override void Emit(IInstructionWriter writer)
        {
            writer.WriteType(DataTypeIdentifier.FLOAT, false);
            // BitConverter produces the 8 bytes in the host machine's byte order.
            writer.WriteData(BitConverter.GetBytes(FloatValue));
        }
    }
}
