/*
 * Reads one field of an open spooler. Its Balance of 1 records one pushed value, and its encoding
 * is the spooler's StackIndex followed by the field id.
 */
using System;
using System.Text;

namespace SQL2DB.Op.Spooler
{
    [Opcode(OpcodeClass.Double)]
    internal class SpoolerGetField : SpoolerSubsequentInstruction
    {
        public override int Balance { get { return 1; } }
        public int FieldID { get; }
        public SpoolerGetField(SpoolerCreate open, int fieldid) : base(open)
        {
            FieldID = fieldid;
        }
        protected override string DecorateToString(string result)
        {
            return base.DecorateToString(result) + " " + FieldID;
        }
        /// <summary>
        /// BitConverter writes the field id as four bytes in platform byte order.
        /// Instruction.WriteInt32, by contrast, always writes the least significant byte first.
        /// </summary>
        public override void Emit(Interfaces.IInstructionWriter writer)
        {
            base.Emit(writer);
            writer.WriteData(BitConverter.GetBytes(FieldID));
        }
    }
}
