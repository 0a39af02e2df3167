/*
 * Callback-based reads of the encoded header and the content into a buffer, each reporting a count
 * or an exception.
 */
using System;
using System.Web;

namespace Communication.Server.HTTP.Abstract
{
    interface IHttpResponseToContext
    {
        void ReadEncodedHeader(byte[] buffer, Action<int, Exception> callback);

        void ReadContent(byte[] buffer, Action<int, Exception> callback);
    }
}
