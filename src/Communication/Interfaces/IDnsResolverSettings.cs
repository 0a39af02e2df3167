/*
 * Settable DNS server address and port number for resolver configuration.
 */
using System.Net;

namespace Communication.Interfaces
{
    public interface IDnsResolverSettings
    {
        IPAddress ServerAddress { get; set; }
        int ServerPort { get; set; }
    }
}
