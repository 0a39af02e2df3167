using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Sockets;
using Common;
using Common.Stateful;
using Presentation;
using System;
using System.Net;
using System.Threading.Tasks;

namespace BRIVOTEC
{
    public class NetworkManager : StatefulObject
    {
        public NetworkManager()
        {
        }
        /// <summary>
        /// A general facility to acquire a network adapter which is sensitive to routing changes into a virtual adapter.
        /// </summary>
        /// <param name="location"></param>
        /// <returns></returns>
        public Task<INetworkAdapter>   GetAdapter(string location)
        {
            TaskCompletionSource<INetworkAdapter> signal = new TaskCompletionSource<INetworkAdapter>();
            IPEndPoint localendpoint = new IPEndPoint(IPAddress.Parse("127.0.0.1"), NetworkDefaults.DefaultPortNumber);
            LocalNetworkAdapter localadapter = new LocalNetworkAdapter();
            localadapter.Bind(localendpoint, BindAction.Connect);
            localadapter.RoutingChange += new EventHandler((sender, args) =>
            {
                Trace(true, LogSeverity.restraint, "M4867-08: routing change !!");
                // A second routing change finds the source already completed and leaves it
                // as it is.
                signal.TrySetResult(localadapter);
            });
            localadapter.Start();
            return signal.Task;
        }
        public static readonly NetworkManager Instance = new NetworkManager();
    }
}
