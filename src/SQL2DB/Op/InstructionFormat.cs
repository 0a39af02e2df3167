/*
 * Bit layout of a 32-bit instruction word, from the top: 2 class bits (30–31), 10 opcode bits
 * (20–29), 6 flag bits (14–19) and the low 14 bits for a length. Each Limit property is one past
 * its field's largest value, e.g. opcodes run from 0 to 1023.
 */
namespace SQL2DB.Op
{
    internal class InstructionFormat
    {
        public const int ClassBits = 2;
        public const int OpcodeBits = 10;
        public const int FlagsBits = 6;
        public static int ClassOffset { get { return 32 - ClassBits; } } // 30
        public static int OpcodeOffset { get { return ClassOffset - OpcodeBits; } } // 20

        public static int OpcodeLimit { get { return 1 << OpcodeBits; } } // 1024

        public static int FlagsOffset { get { return OpcodeOffset - FlagsBits; } } // 14
        public static int LengthBits { get { return FlagsOffset; } } // 14

        public static int LengthLimit { get { return 1 << LengthBits; } } // 1024 * 16 = 16384
        public static int FlagsLimit { get { return 1 << FlagsBits; } } // 64
    }
}
