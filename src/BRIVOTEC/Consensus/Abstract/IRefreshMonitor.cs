using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Network;

namespace BRIVOTEC.Consensus.Abstract
{
    /// <summary>
    /// Interface for implementing a a node-level monitor of state in the context of one or more consensus keys within a folder
    /// </summary>
    public interface IRefreshMonitor
    {
        /// <summary>
        /// Rate at which keys are offered again for refresh by GetNextConsensusKeysToRefresh.
        /// </summary>
        double RefreshRate { get; set; }
        
        /// <summary>
        /// A key was found in setup data and enters monitoring.
        /// </summary>
        void Detected(Data.Persistent.ConsensusKeySetupData data);

        /// <summary>
        /// A key stopped being observed and leaves monitoring.
        /// </summary>
        void Lost(ConsensusKey key);

        /// <summary>
        /// A master list was captured, with the score and the position it was given.
        /// </summary>
        void Captured(Data.MasterList ml, double score, int position);

        /// <summary>
        /// The state for a key was discarded, so it is no longer refreshed.
        /// </summary>
        void Discarded(ConsensusKey key);

        /// <summary>
        /// Gives the keys due for refresh now; it may be empty when none are due.
        /// </summary>
        IEnumerable<ConsensusKey> GetNextConsensusKeysToRefresh();

        /// <summary>
        /// Occurs when the load of a key is completed and the node list+token list are available
        /// </summary>
        /// <param name="address">The node that has been found to have changed</param>
        void LoadingCompleted(NetworkAddress address, RoutingVector routing);
    }
}
