/*
 * Network server exposing its endpoint and an event for validating clients to accept.
 */
using System.Net;

namespace Communication.Interfaces
{
    public interface INetworkServer
    {
        EndPoint EndPoint { get; }

        event NetworkClientValidationEventHandler AcceptClient;
    }
}
