using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Database.Abstract;
using BRIVOTEC.Network;

namespace BRIVOTEC.Consensus.Abstract
{
    /// <summary>
    /// A limited form of context that is provided to objects involved in preparing and running
    /// consensus transactions
    /// </summary>
    public interface IReplicationContext
    {
        /// <summary>
        /// The network adapter that can be used to dispatch and register messages
        /// </summary>
        INetworkAdapter Adapter { get; }

        /// <summary>
        /// The database instance that can be used to load and store data
        /// </summary>
        IBRIVOTECDA Database { get; }
        /// <summary>
        /// The LMA in the consensus space as observed by the primary, or an available replica
        /// </summary>
        DateTime LMA { get;}
        /// <summary>
        /// The LMM in the consensus space as observed by the primary, or aan available replica
        /// </summary>
        DateTime LMM { get; }
        /// <summary>
        /// The address of the node that is performing this transactio
        /// </summary>
        NetworkAddress LocalAddress { get; }
        /// <summary>
        /// The master list for the transaction as read at start
        /// </summary>
        MasterList MasterList { get; }

        /// <summary>
        /// Service where observers register requests and match responses for this transaction.
        /// </summary>
        IReplicationService Replication { get; }

        /// <summary>
        /// Sends a message through the context instead of directly on the adapter.
        /// </summary>
        void Send(BRIVOTEC.Network.Message message);
    }
}
