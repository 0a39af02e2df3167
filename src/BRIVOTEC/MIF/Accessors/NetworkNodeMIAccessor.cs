/*
 * Exposes a plain network node as a management-information component with a single record. Query
 * answers an empty path with the node's address and implementation type name. A nested path raises
 * NotSupportedException straight out of Query, because this accessor has no catch around it.
 */
using BRIVOTEC.MIF.Abstract;
using BRIVOTEC.MIF.Data.Network;
using BRIVOTEC.Network;
using MIF;
using MIF.Converters;
using MIF.Data;

namespace BRIVOTEC.MIF.Accessors
{
    internal class NetworkNodeMIAccessor : IMIComponentAccessor
    {
        public INetworkNode Node { get; }

        public NetworkNodeMIAccessor(INetworkNode node)
        {
            Node = node ?? throw new ArgumentNullException(nameof(node));
        }

        public Task<MIResult> Query(MIQuery query)
        {
            MIResult result = new();
            MIQueryAnalyzer qa = new(query);

            if(qa.NumberOfSegments == 0)
            {
                result = result.WithRecordSet(GetNodeRS());
            }
            else
            {
                throw new NotSupportedException($"E4123-01: MI node [{Node}] nested query was not supported.");
            }

            return Task.FromResult(result);
        }

        private MIRecordSet GetNodeRS()
        {
            return MIRecordSetFactory.CreateSelf(ConvertToNodeMI(Node));
        }

        private NetworkNodeMI ConvertToNodeMI(INetworkNode node)
        {
            // Implementation is the full runtime type name of the node, so it names the concrete
            // class behind INetworkNode.
            return new() { Address = node.Address.ToString(), Implementation = node.GetType().FullName };
        }
    }
}
