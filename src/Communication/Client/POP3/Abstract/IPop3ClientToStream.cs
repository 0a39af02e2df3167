/*
 * Internal contract that fills a buffer range on behalf of a Pop3ClientReadStream and returns a
 * count.
 */
namespace Communication.Client.POP3.Abstract {
    internal interface IPop3ClientToStream {
        int ReadContent(Pop3ClientReadStream crs, byte[] buffer, int offset, int count);
    }
}
