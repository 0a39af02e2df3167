/*
 * Enumerates the server's sessions as untyped objects.
 */
using System;
using System.Collections.Generic;

namespace Communication.Interfaces
{
    public interface IServerSessionControl
    {
        IEnumerable<Object> GetSessions();
    }
}
