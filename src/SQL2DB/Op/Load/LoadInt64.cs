/*
 * Pushes a 64-bit integer literal. Unlike LoadInt32 it has no variable-length form: it always
 * writes the type id and then the fixed 64-bit value.
 */
namespace SQL2DB.Op.Load
{
    /// <summary>
    /// Implements a primitive 64 bit signed integer load instruction.
    /// </summary>
    [Opcode(OpcodeClass.Variable, false)]
    public class LoadInt64 : LoadInstruction
    {
        #region Properties

        private long _lval;

        public override string StringValue { get { return _lval.ToString(); } }

        #endregion

        #region Construction

        public LoadInt64(long lval)
        {
            _dt = new DataTypes.BIGINT();
            this._lval = lval;
        }

        #endregion

        public override void Emit(Interfaces.IInstructionWriter writer)
        {
            // The type id comes from the BIGINT type object set in the constructor.
            writer.WriteType(_dt.TypeID, false);
            WriteInt64(writer, _lval);
        }
    }
}
