/*
 * Byte classification and lookup helpers for MIME parsing and encoding, working on int values so
 * that a -1 end-of-stream result from ReadByte can be passed in.
 */
namespace Serialization.MIME
{
    public static class MimeCharacterSets
    {
        /// <summary>
        /// Visible ASCII from '!' to '~'; space (32) is excluded and is accepted only by
        /// IsPrintableOrWhiteSpace.
        /// </summary>
        public static bool IsPrintable(int b)
        {
            return b >= 33 && b <= 126;
        }

        public static bool IsPrintableOrWhiteSpace(int b)
        {
            return (b >= 33 && b <= 126) || IsSpace(b);
        }

        public static bool IsSpace(int b)
        {
            return b == ' ' || b == '\t';
        }

        public static bool IsSpaceOrEndOfLine(int b)
        {
            return b == ' ' || b == '\t' || b == '\r' || b == '\n';
        }

        public static bool IsBoundaryCharacter(int b)
        {
            return (b >= '0' && b <= '9') || (b >= 'a' && b <= 'z') || (b >= 'A' && b <= 'Z')
                || b == '(' || b == ')' || b == '\'' || b == 39 || b == '+' || b == '-' || b == ','
                || b == '.' || b == '/' || b == ':' || b == '=' || b == '?' || b == ' ' || b == '_';
        }

        /// <summary>
        /// Printable ASCII including space (0x20 to 0x7E) plus tab, CR and LF; other control bytes
        /// and DEL fail.
        /// </summary>
        public static bool IsSevenBitCharacter(int b)
        {
            return b >= 0x20 && b < 0x7f || b == '\t' || b == '\r' || b == '\n';
        }

        /// <summary>
        /// Any byte with the high bit set, that is any byte outside seven-bit ASCII.
        /// </summary>
        public static bool IsUTF8MultiByte(int b)
        {
            return (b & 0x80) != 0;
        }

        /// <summary>
        /// Inverse of Base64Character: 'A' gives 0, 'a' gives 26, '0' gives 52. Padding '=' maps to
        /// 64 and any other byte to -1.
        /// </summary>
        public static int Base64Index(int b)
        {
            if (b >= 'A' && b <= 'Z')
                return b - 'A';
            if (b >= 'a' && b <= 'z')
                return b - 'a' + 26;
            if (b >= '0' && b <= '9')
                return b - '0' + 52;
            if (b == '+')
                return 62;
            if (b == '/')
                return 63;
            if (b == '=')
                return 64;
            return -1;
        }

        public static byte Base64Character(int index)
        {
            // Index 64 yields the padding character '='; indexes outside 0 to 64 throw.
            return (byte)("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/=")[index];
        }

        public static byte HexCharacter(int index)
        {
            // Always produces uppercase digits; HexIndex accepts both cases, so 'c' and 'C' both
            // give 12.
            return (byte)"0123456789ABCDEF"[index];
        }

        public static int HexIndex(int b)
        {
            if (b >= '0' && b <= '9')
                return b - '0';
            if (b >= 'A' && b <= 'F')
                return b - 'A' + 10;
            if (b >= 'a' && b <= 'f')
                return b - 'a' + 10;
            return -1;
        }
    }
}
