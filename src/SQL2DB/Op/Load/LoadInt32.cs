/*
 * Pushes a 32-bit signed integer literal, typed as INT. A writer that implements
 * IInstructionWriterNB receives only the value as a variable-length integer, with no type tag. Any
 * other writer receives the INT type id followed by the fixed 32-bit value.
 */
namespace SQL2DB.Op.Load
{
    /// <summary>
    /// Implements a primitive 32 bit signed integer load instruction.
    /// </summary>
    [Opcode(OpcodeClass.Variable, false)]
    public class LoadInt32 : LoadInstruction
    {
        #region Properties

        private int _ival;

        public override string StringValue
        {
            get { return _ival.ToString(); }
        }

        #endregion

        #region Construction

        public LoadInt32(int ival)
        {
            _dt = new DataTypes.INT();
            _ival = ival;
        }
        #endregion

        public override void Emit(Interfaces.IInstructionWriter writer)
        {
            // try treat as varint
            if (writer is Interfaces.IInstructionWriterNB iw2)
            {
                iw2.WriteVarInteger(_ival);
            }
            else
            {
                writer.WriteType(PhysicalSchema.DataTypeIdentifier.INT, false);
                WriteInt32(writer, _ival);
            }
        }
    }
}
