using System;

namespace Serialization.MIME.Transforms
{
    /// <summary>
    /// Copies the input unchanged, as far as the output has room. On return icount holds the
    /// bytes consumed and ocount the bytes written.
    /// </summary>
    internal class IdentityTransform : IMimeTransferEncodingTransform
    {
        public void Transform(byte[] ibuffer, int ioffset, ref int icount, byte[] obuffer, int ooffset, ref int ocount, bool final)
        {
            int count = Math.Min(icount, ocount);
            Buffer.BlockCopy(ibuffer, ioffset, obuffer, ooffset, count);
            icount = ocount = count;
        }
    }
}
