/*
 * Client events reported by the HTTP server, numbered Created 0, Closed 1, ExecuteCompleted 2 and
 * ExecuteRun 3; Created, being 0, is the default value.
 */
using System.Net.Sockets;
using Communication.Interfaces;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Xml.Serialization;
using Communication.Server.HTTP.Abstract;
using Common.Logging;
using Communication.Interfaces.HTTP;
using System.Net.NetworkInformation;
using Communication.Client.WebSocket;
using Common;

namespace Communication.Server.HTTP.Implementation
{
    public enum HttpServerClientEvent
    {
        Created = 0,
        Closed = 1,
        ExecuteCompleted = 2,
        ExecuteRun = 3
    }
}
