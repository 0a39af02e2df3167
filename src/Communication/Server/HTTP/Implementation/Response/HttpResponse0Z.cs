/*
 * Turns the context's read requests into queued events that read into the whole buffer from offset
 * zero; on completion the callback receives the event's Result count and Error.
 */
using Communication.Server.HTTP.Abstract;

namespace Communication.Server.HTTP.Implementation.Response;

public abstract class HttpResponse0Z : HttpResponse09Diagnostics, IHttpResponseToContext
{
    void IHttpResponseToContext.ReadEncodedHeader (byte[] buffer, Action<int, Exception> callback)
    {
        var e = new ReadHeaderEvent(buffer, 0, buffer.Length);
        e.OnComplete += (sender, args) => callback(e.Result, e.Error);
        QueueEvent(e);
    }

    void IHttpResponseToContext.ReadContent (byte[] buffer, Action<int, Exception> callback)
    {
        var e = new ReadContentEvent(buffer, 0, buffer.Length);
        e.OnComplete += (sender, args) => callback(e.Result, e.Error);
        QueueEvent(e);
    }
}
