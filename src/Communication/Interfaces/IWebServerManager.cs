/*
 * Session manager that also tracks servers: Enlist registers a manifest and state and returns a
 * byte identifier, which UnEnlist and Select accept.
 */
using System;
using System.Collections.Generic;

namespace Communication.Interfaces
{
    public interface IWebServerManager : IWebSessionManager, ISessionManager, IServiceProvider, ISessionManagerSecurity, IDisposable
    {
        Byte[] Enlist(ServerManifest manifest, WebServerState state);
        void UnEnlist(Byte[] serveridentifier);
        /// <summary>
        /// The server identifier is optional and defaults to null.
        /// </summary>
        IEnumerable<WebServerMapping> Select(String logicalname, Byte[] serveridentifier = null);
    }
}
