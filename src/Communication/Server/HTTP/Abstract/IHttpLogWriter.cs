/*
 * Disposable writer that records one log entry per local HTTP context.
 */
using System;

namespace Communication.Server.HTTP.Abstract
{
    public interface IHttpLogWriter : IDisposable
    {
        void WriteLogRecord(HttpContextLocal context);
    }
}
