/*
 * Finds an instruction's code from its runtime type through InstructionFactory and builds the
 * first instruction word from that code.
 */
using SQL2DB.Interop;
using SQL2DB.Op;

namespace SQL2DB.Extensions
{
    internal static class InstructionExtensions
    {
        public static InstructionCode GetInstructionCode(this Instruction ins)
        {
            return InstructionFactory.GetInstructionCode(ins.GetType());
        }

        public static uint GetInstructionWordOne(this Instruction ins, out OpcodeAttribute attribute)
        {
            InstructionCode inscode = InstructionFactory.GetInstructionCode(ins.GetType(), out attribute);

            // Only the class and opcode fields are set here. VmCodeWriter later ORs flags and
            // length into the remaining bits, and VmCodeReader shifts all of them back out.
            return ((uint)attribute.Class << InstructionFormat.ClassOffset)
                | ((uint)inscode << InstructionFormat.OpcodeOffset);
        }
    }
}
