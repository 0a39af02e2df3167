/*
 * Lists a contingent's node connections. It opens the contingent by the requested name, awaits its
 * node, and converts each connector of the node's adapter into a row holding the remote endpoint
 * text and remote address. Results receive the row descriptor first and then the collection.
 */
using System.Linq;
using System.Threading.Tasks;

using QUASADEX.Database;

using BRIVOTEC.Consensus.Client;

using Common;

using ELNEVAN.Monitoring.Abstract;
using ELNEVAN.Monitoring.Data;

namespace ELNEVAN.Monitoring.Operations
{
    internal class ConnectionListingOperation : ViewerOperation
    {
        protected override async Task Run()
        {
            var node = await ContingentManager.OpenContingent(Request!.ContingentName).GetNode();
            var list = new ContingentConnectionCollection
            {
                Connections = node.Adapter.Connections.Select(ConvertConnection).ToList()
            };

            Results.Add(RecordSetDescriptorFactory.GetDescriptor(typeof(ContingentConnectionResult)));
            Results.Add(list);
        }

        private ContingentConnectionResult ConvertConnection(BRIVOTEC.Network.Abstract.IConnector connector)
        {
            return new ContingentConnectionResult
            {
                EndPoint = connector.RemoteEP?.ToString(),
                RemoteSAddress = connector.RemoteAddress.SAddress,
            };
        }
    }
}
