/*
 * Writes a 16-bit value low byte first; e.g. 0x1234 becomes the bytes 0x34, 0x12, and -2 becomes
 * 0xFE, 0xFF.
 */
using System.IO;

namespace SQL2DB.Extensions
{
    internal static class SQLParserCommonExtensions
    {
        public static void WriteInt16(this Stream stream, short value)
        {
            stream.WriteByte((byte)(value & 0xFF));
            stream.WriteByte((byte)(value >> 8));
        }
    }
}
