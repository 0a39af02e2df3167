/*
 * Startable network server configured through address, port, host name, label, certificate,
 * logging directory and proxy-header settings, with handlers mapped to paths.
 */
using System;
using System.Net;

namespace Communication.Interfaces
{
    [Common.ObjectFactoryAttribute]
    public interface IHttpServer : IServerServiceControl, INetworkServer
    {
        IPAddress Address { get; set; }
        /// <summary>
        /// Settable switch named for retrying listener ports.
        /// </summary>
        Boolean EnableListenerPortRetry { get; set; }
        Boolean EnableLogging { get; set; }
        Boolean EnableProxyHeaders { get; set; }
        String HostName { get; set; }
        String Label { get; set; }
        String LogDirectory { get; set; }
        int Port { get; set; }
        Object ServerCertificate { get; set; }
        Boolean UseIP4EndPoint { get; set; }

        /// <summary>
        /// Maps a path to a route handler passed as an untyped object.
        /// </summary>
        void AddHandlerMapping(String path, Object routehandler);
    }
}
