/*
 * Declares the contract of a consensus node and the cache of distributed states it exposes. The
 * node extends INetworkNode with access to its adapter, contingent monitor, manifest, certificate
 * and security providers, database and routing data, a readiness flag, a settable disabled flag,
 * and Start and Stop. Most operations take an IDistributedState: they capture a master list,
 * capture or read attachments, begin synchronisation, and pull or push replication. Others update
 * a remote route, register an access ticket and send a message to the network with an optional
 * response handler.
 */
using DRATAVEL.Data;

using System.Collections.Generic;
using System.Threading.Tasks;

namespace BRIVOTEC.Consensus
{
    /// <summary>
    /// This forms the basis of the routable service object of a contingent network node.
    /// </summary>
    public interface IConsensusNode : BRIVOTEC.Network.INetworkNode
    {
        BRIVOTEC.Network.INetworkAdapter Adapter { get; }
        BRIVOTEC.Contingent.IContingentMonitor Contingent { get; }
        string ContingentName { get; }
        BRIVOTEC.Security.ICertificateStore CS { get; }
        BRIVOTEC.Consensus.Database.Abstract.IBRIVOTECDA Database { get; }
        string DebugState { get; }
        IDistributedStateCache DSM { get; }
        DistributedStateRepository DSR { get; }
        int ID { get; }
        BRIVOTEC.Security.Data.CubeNetCertificate InstanceCertificate { get; }
        /// <summary>
        /// The only property on this interface with a setter; every other member is read-only.
        /// </summary>
        bool IsDisabled { get; set; }
        bool IsReady { get; }
        BRIVOTEC.Contingent.IContingentManifest Manifest { get; }
        BRIVOTEC.Security.ISecurityProvider NetworkSecurity { get; }
        BRIVOTEC.Consensus.Abstract.IRefreshMonitor RefreshMonitor { get; }
        BRIVOTEC.Consensus.Data.RoutingVector Routing { get; }
        BRIVOTEC.Consensus.Abstract.IContingentRoutingTable RT { get; }
        System.DateTime StartTime { get; }
        /// <summary>
        /// Declared as a plain EventHandler, so it carries no typed event data; handlers learn the
        /// new state by reading the node's properties, such as IsReady or DebugState.
        /// </summary>
        event System.EventHandler StateChanged;
        void Start();
        void Stop();

        void CaptureMasterList(BRIVOTEC.Consensus.Abstract.IDistributedState ds);
        IEnumerable<AttachResult> CaptureAttachments(BRIVOTEC.Consensus.Abstract.IDistributedState ds, IEnumerable<DRATAVEL.Data.AttachParameters> attachments);
        IEnumerable<AttachResult> ReadAttachments(BRIVOTEC.Consensus.Abstract.IDistributedState ds, DRATAVEL.Data.QueryParameters query);
        bool UpdateRemoteRoute(BRIVOTEC.Network.NetworkAddress address, BRIVOTEC.Consensus.Data.RoutingVector routing);
        void SynchronizeBegin(BRIVOTEC.Consensus.Abstract.IDistributedState ds);
        /// <summary>
        /// Unlike PushReplication, which completes without a value, the pull yields a
        /// ConsensusReplicationResult that callers can inspect once the task completes.
        /// </summary>
        Task<BRIVOTEC.Consensus.Data.ConsensusReplicationResult> PullReplication(BRIVOTEC.Consensus.Abstract.IDistributedState ds);
        Task PushReplication(BRIVOTEC.Consensus.Abstract.IDistributedState ds);
        void RegisterTicket(BRIVOTEC.Security.IContingentAccessTicket ticket);
        /// <summary>
        /// The response handler defaults to null, so a caller that expects no reply can leave it
        /// out.
        /// </summary>
        void SendToNetwork(BRIVOTEC.Network.Message message, BRIVOTEC.Consensus.Network.ResponseHandler responsehandler = null);
    }

    /// <summary>
    /// Exposes the distributed states held behind the node's DSM property as a read-only
    /// enumeration.
    /// </summary>
    public interface IDistributedStateCache
    {

        IEnumerable<BRIVOTEC.Consensus.Abstract.IDistributedState> Entries { get; }
    }
}
