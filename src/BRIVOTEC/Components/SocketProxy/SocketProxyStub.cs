using BRIVOTEC.Components.SocketProxy.Abstract;
using BRIVOTEC.Components.SocketProxy.Events;
using BRIVOTEC.Components.SocketProxy.Events.Abstract;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Physical;

using Common;

namespace BRIVOTEC.Components.SocketProxy
{
    /// <summary>
    /// Publishes the service name and, for each relay request a forwarder sends to it, connects to
    /// the destination the request names and carries the bytes both ways.
    /// </summary>
    public class SocketProxyStub : AuthenticatedService, ISocketProxyService
    {

        public SocketProxyStub(INetworkAdapter adapter, string servicename)
            : base(adapter)
        {
            ServiceName = servicename;

            AddHandler<SocketProxyContextEvent>(ForwarderContext.Dispatch);
        }

        public string ServiceName { get; }

        protected override bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(SocketProxyEventsTraceFlag));

        public void Start()
        {
            ServicePublish(ServiceName);
        }

        protected override bool OnRelayRequestReceived(RelayMessage request)
        {
            var context = new ForwarderContext(this, this, request);

            QueueEvent(new SocketConnectStartEvent(context));
            return true;
        }

        T ISocketProxyService.QueueEvent<T>(T e) => QueueEvent(e);
    }
}
