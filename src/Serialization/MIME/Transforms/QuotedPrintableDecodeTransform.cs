/*
 * Decodes quoted-printable bytes incrementally. Literal bytes are copied, =XX becomes one byte,
 * and a soft line break of = followed by CRLF is dropped. _state carries across calls, and each
 * call stops when input or output room runs out. The amounts consumed and produced are reported
 * through icount and ocount.
 */
using Serialization.MIME.Exceptions;

namespace Serialization.MIME.Transforms
{
    internal class QuotedPrintableDecodeTransform : IMimeTransferEncodingTransform
    {
        const int Literal = 0;
        const int Escape = 1;
        const int HighNibble = 2;
        const int Decoded = 3;
        const int SoftBreak = 7;
        const int SoftBreakDone = 8;

        int _state;
        public void Transform(byte[] ibuffer, int ioffset, ref int icount, byte[] obuffer, int ooffset, ref int ocount, bool final)
        {
            int index, jndex, value, hex;
            int decoded = 0;

            index = jndex = 0;

            // Each pass writes at most one byte, so checking jndex against ocount keeps writes
            // inside the output.
            for (; index < icount && jndex < ocount; index++)
            {
                value = ibuffer[ioffset + index];

                switch (_state)
                {
                    case Literal:
                        // The = itself is never written. Only the result of its escape is.
                        if (value == '=')
                        {
                            _state = Escape;
                        }
                        break;
                    case Escape:
                        if ((hex = MimeCharacterSets.HexIndex(value)) >= 0)
                        {
                            decoded = hex;
                            _state = HighNibble;
                        }
                        else if (value == '\r')
                        {
                            _state = SoftBreak;
                        }
                        else
                        {
                            // Any byte after = other than a hex digit or CR raises an exception,
                            // including a space before a line end.
                            throw new MimeEncodingException("E2590-16: [" + this + "] unexpected character code " + value + ".");
                        }
                        break;
                    case HighNibble:
                        if ((hex = MimeCharacterSets.HexIndex(value)) >= 0)
                        {
                            // For =3D, the first digit gives 3, and the second gives (3 << 4) + 13
                            // = 61, which is written as one byte.
                            decoded = (decoded << 4) + hex;
                            _state = Decoded;
                        }
                        else
                        {
                            throw new MimeEncodingException("E2590-15: [" + this + "] unexpected character code " + value + ".");
                        }
                        break;
                    case SoftBreak:
                        if (value == '\n')
                        {
                            _state = SoftBreakDone;
                        }
                        else
                        {
                            // A CR after = that is not followed by LF is dropped. The next byte
                            // returns to Literal and is written.
                            _state = Literal;
                        }
                        break;
                }

                if (_state == Literal)
                {
                    obuffer[ooffset + jndex++] = (byte)value;
                }
                else if (_state == Decoded)
                {
                    obuffer[ooffset + jndex++] = (byte)decoded;
                    _state = Literal;
                }
                else if (_state == SoftBreakDone)
                {
                    // A complete soft break writes nothing and resumes literal copying.
                    _state = Literal;
                }
            }

            icount = index;
            ocount = jndex;
        }
    }
}
