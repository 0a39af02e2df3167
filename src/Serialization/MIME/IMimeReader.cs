/*
 * Two buffer-to-buffer contracts, a reader that returns bool and a transfer-encoding transform.
 * Both take input and output ranges, ref counts the callee may update, and a final flag.
 */
namespace Serialization.MIME
{
    public interface IMimeReader
    {
        bool Read(byte[] ibuffer, int ioffset, ref int icount, byte[] obuffer, int ooffset, ref int oocount, bool final);
    }

    public interface IMimeTransferEncodingTransform
    {
        void Transform(byte[] ibuffer, int ioffset, ref int icount, byte[] obuffer, int ooffset, ref int ocount, bool final);
    }
}
