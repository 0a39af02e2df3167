using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Network;

namespace BRIVOTEC.Consensus.Abstract
{
    /// <summary>
    /// This interface codifies the state of a node in the consensus with respect to
    /// its position in the congregation
    /// </summary>
    internal interface IStateOfANode
    {
        /// <summary>
        /// Address of the node this state describes.
        /// </summary>
        NetworkAddress Address { get; }
        /// <summary>
        /// Cycle that this node has accepted.
        /// </summary>
        CycleIdentifier AcceptedCycle { get; }
        /// <summary>
        /// Version of the routing information this node holds, so older routing can be recognised.
        /// </summary>
        long RoutingVersion { get; }
        /// <summary>
        /// Score the node currently has within the congregation.
        /// </summary>
        double Score { get; }
        /// <summary>
        /// The current state of the node in the consensus process
        /// </summary>
        CongregationState State { get; }
        /// <summary>
        /// Holds the current consensus token for the node
        /// </summary>
        CongregationToken Token { get; }
        
    }
}
