/*
 * Pushes a DATETIME literal. Emit writes the DATETIME type id without the command-data flag, then
 * the time as a 64-bit tick count.
 */
using SQL2DB.Interfaces;

namespace SQL2DB.Op.Load
{
    [Opcode(OpcodeClass.Variable, false)]
    class LoadDateTime : LoadInstruction
    {
        #region Members

        private System.DateTime _time;

        #endregion

        public override string StringValue
        {
            get { return _time.ToString(); }
        }

        public LoadDateTime(System.DateTime time)
        {
            _dt = new DataTypes.DATETIME();
            _time = time;
        }

        public override void Emit(IInstructionWriter writer)
        {
            writer.WriteType(PhysicalSchema.DataTypeIdentifier.DATETIME, false);

            // Write value as ticks elapsed since 1601-01-01
            System.Int64 val = 0;
            // Times before the epoch are written as 0 instead of as a negative count.
            if (_time.Ticks >= 504911232000000000L)
            {
                val = _time.Ticks - 504911232000000000L;
            }

            WriteInt64(writer, val);
        }
    }
}
