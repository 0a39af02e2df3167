/*
 * Record describing one consensus node for management queries; ConsensusNodeMIAccessor fills it
 * from the node's state.
 */
using Common;
using MIF;
using System;

namespace BRIVOTEC.MIF.Data.Consensus
{
    public class ConsensusNodeMI
    {
        public string? Address;

        public bool IsActive;

        public bool IsLocal;

        public bool IsConsensusNode;

        public string? KeyIdentifier;

        public string? NetworkName;

        public int NumberOfConsensusNodes;

        public int NumberOfRoutes;

        public double RefreshRate;

        public long RoutingVersion;

        public string? SOCMID;

        public DateTime StartTime;

        public TimeSpan UpTime;

        /// <summary>
        /// Filled by the accessor from Node.Routing.Quotient.
        /// </summary>
        public long UrnCount;
    }
}
