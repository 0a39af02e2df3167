/*
 * Service started and stopped per raw socket context, raising a Closed event.
 */
using System;

namespace Communication.Server.HTTP.Abstract
{
    public interface IRawSocketService
    {
        event EventHandler Closed;
        void Start(IRawSocketContext context, object rsparam);
        void Stop(IRawSocketContext context);
    }
}
