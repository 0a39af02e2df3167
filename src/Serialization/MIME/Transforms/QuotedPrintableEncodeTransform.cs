/*
 * Encodes bytes as quoted-printable. Printable ASCII and whitespace are copied, while = and other
 * bytes are written as =XX. Soft breaks of = and CRLF are inserted so no line passes 64 output
 * characters. The column count carries across calls. Each call stops when input runs out or the
 * next piece no longer fits the output, and reports the bytes consumed and produced.
 */
namespace Serialization.MIME.Transforms
{
    internal class QuotedPrintableEncodeTransform : IMimeTransferEncodingTransform
    {
        const int EqualAndCRLF = 3;
        public const int MaximumLineLength = 64;

        int _column;
        bool _whitespace;

        public void Transform(byte[] ib, int io, ref int icount, byte[] obuffer, int ooffset, ref int ocount, bool final)
        {
            int index, value;
            int j0 = ooffset;
            int jz = ooffset + ocount;

            for (index = 0; index < icount && j0 < jz; index++)
            {
                value = ib[io + index];

                int bytesNeeded;
                bool encodeByte = ShouldEncode(value);
                bytesNeeded = encodeByte ? 3 : 1;
                // Example: at column 62 an escaped byte needs 3, and 62 + 3 > 64. So = and CRLF
                // are written first, and the byte is retried at column 0.
                if (this._column + bytesNeeded > MaximumLineLength)
                {
                    // add a soft line break and try again
                    if (j0 + EqualAndCRLF > jz)
                        break;
                    obuffer[j0++] = (byte)'=';
                    obuffer[j0++] = (byte)'\r';
                    obuffer[j0++] = (byte)'\n';
                    _column = 0;
                    _whitespace = false;

                    // Decrementing the index makes the loop handle this same byte again right
                    // after the break.
                    index--; // retry
                }
                else if (encodeByte)
                {
                    // The three-byte escape uses the same size check, since =XX is three bytes
                    // too.
                    if (j0 + EqualAndCRLF > jz)
                        break;
                    obuffer[j0++] = (byte)'=';
                    obuffer[j0++] = MimeCharacterSets.HexCharacter(value >> 4);
                    obuffer[j0++] = MimeCharacterSets.HexCharacter(value & 0xF);
                    _column += 3;
                    _whitespace = false;
                }
                else
                {
                    if (j0 >= jz)
                        break;
                    obuffer[j0++] = (byte)value;
                    // CR and LF are copied raw and reset the column, so hard line breaks pass
                    // through unchanged.
                    if (value == '\n' || value == '\r')
                    {
                        _column = 0;
                        _whitespace = false;
                    }
                    else
                    {
                        _column++;
                        _whitespace = MimeCharacterSets.IsSpace(value);
                    }
                }
            }

            icount = index;
            ocount = j0 - ooffset;
        }

        /// <summary>
        /// = is always escaped. Bytes from ! to ~ are copied, and so are bytes accepted by
        /// IsSpaceOrEndOfLine. Everything else, such as bytes above 0x7E, is escaped.
        /// </summary>
        bool ShouldEncode(int b)
        {
            if (b == '=')
                return true;
            if (b == '.')
                return false;
            if ('!' <= b && b <= '~')
                return false;
            return !MimeCharacterSets.IsSpaceOrEndOfLine(b);
        }
    }
}
