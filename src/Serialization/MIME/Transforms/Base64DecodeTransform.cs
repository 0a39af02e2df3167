using Serialization.MIME.Exceptions;

namespace Serialization.MIME.Transforms
{
    /// <summary>
    /// Decodes base64 one character at a time. The bits of a partial quad carry across calls, so
    /// a quad split over two buffers still decodes. Spaces and line ends are skipped; a '=' pad
    /// drops the bits left over. On return icount holds the bytes consumed and ocount the bytes
    /// written.
    /// </summary>
    internal class Base64DecodeTransform : IMimeTransferEncodingTransform
    {
        int _bits;
        int _count;

        public void Transform(byte[] ibuffer, int ioffset, ref int icount, byte[] obuffer, int ooffset, ref int ocount, bool final)
        {
            int index, jndex, value, sextet;

            index = jndex = 0;

            // Each character adds six bits, so it completes at most one output byte.
            for (; index < icount && jndex < ocount; index++)
            {
                value = ibuffer[ioffset + index];
                sextet = MimeCharacterSets.Base64Index(value);
                if (sextet < 0)
                {
                    if (MimeCharacterSets.IsSpaceOrEndOfLine(value))
                        continue;
                    throw new MimeEncodingException("E2590-17: [" + this + "] unexpected character code " + value + ".");
                }
                if (sextet == 64)
                {
                    _bits = _count = 0;
                    continue;
                }
                _bits = (_bits << 6) | sextet;
                _count += 6;
                if (_count >= 8)
                {
                    _count -= 8;
                    obuffer[ooffset + jndex++] = (byte)(_bits >> _count);
                    _bits &= (1 << _count) - 1;
                }
            }

            icount = index;
            ocount = jndex;
        }
    }
}
