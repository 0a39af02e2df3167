/*
 * Copies bytes unchanged and throws MimeCharacterSetException at the first byte that is not
 * seven-bit. Bytes before that one are already written. Copying stops when input or output room
 * runs out, and both counts are reported.
 */
using Serialization.MIME.Exceptions;

namespace Serialization.MIME.Transforms
{
    internal class SevenBitEncodeTransform : IMimeTransferEncodingTransform
    {
        public void Transform(byte[] ibuffer, int i0, ref int icount, byte[] obuffer, int o0, ref int ocount, bool final)
        {
            int index, jndex;

            index = jndex = 0;

            for (; index < icount && jndex < ocount; index++)
            {
                var value = ibuffer[i0 + index];
                if (!MimeCharacterSets.IsSevenBitCharacter(value))
                    throw new MimeCharacterSetException("[" + this + "] unexpected character " + value.ToString("X2") + ".");
                obuffer[o0 + jndex++] = value;
            }

            icount = index;
            ocount = jndex;
        }
    }
}
