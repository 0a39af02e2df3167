/*
 * Content reader that passes input straight through the transform without scanning for boundaries.
 * It reports the end only when a final call produces zero output bytes.
 */
namespace Serialization.MIME.Parsers
{
    internal class SimpleContentReader : ContentReader, IMimeReader
    {
        public SimpleContentReader(IMimeTransferEncodingTransform transform) : base(transform)
        {
        }

        public bool Read(byte[] ibuffer, int ioffset, ref int icount, byte[] obuffer, int ooffset, ref int ocount, bool final)
        {
            Transform.Transform(ibuffer, ioffset, ref icount, obuffer, ooffset, ref ocount, final);

            return final && ocount == 0;
        }
    }
}
