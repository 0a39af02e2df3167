/*
 * Sets CORS response headers given untyped session and context objects.
 */
using System;

namespace Communication.Interfaces
{
    [Common.ObjectFactoryAttribute]
    public interface ICORSWebHandlerSupport
    {
        void SetCORSResponseHeaders(Object session, Object context);
    }
}
