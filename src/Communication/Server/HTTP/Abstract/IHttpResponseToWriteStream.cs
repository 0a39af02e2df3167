/*
 * Accepts content bytes from a buffer slice given by offset and count.
 */
using System.Web;

namespace Communication.Server.HTTP.Abstract
{
    interface IHttpResponseToWriteStream
    {
        void WriteContent(byte[] buffer, int offset, int count);
    }
}
