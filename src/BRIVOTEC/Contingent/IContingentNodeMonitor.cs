using System;
using System.Collections.Generic;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Data.Persistent;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Network.Physical.Elements;
using BRIVOTEC.Security;
using BRIVOTEC.Security.Data;

namespace BRIVOTEC.Contingent
{
    /// <summary>
    /// Observes one node's progress through the ContingentNodeState lifecycle, from connection
    /// through injection, meshing, recovery and join to operational.
    /// </summary>
    public interface IContingentNodeMonitor
    {
        /// <summary>
        /// The original network address that was obtained, and remains constant through the
        /// lifecycle of the contingent
        /// </summary>
        NetworkAddress Address { get; }
        /// <summary>
        /// Adapter bindings known for the node.
        /// </summary>
        IEnumerable<AdapterData> Bindings { get; }
        CertificateSubjectStatus CertificateStatus { get; }
        string DebugState { get; }
        /// <summary>
        /// Disposition the node was given when first seen.
        /// </summary>
        GuardDisposition InitialDispositon { get; }
        bool IsActive { get; }
        bool IsLocal { get; }
        bool IsCertificateOutstanding { get; }
        bool IsConnected { get; }
        bool IsInjectionReady { get; }
        bool IsStatusPending { get; }
        bool IsServiceAssigned { get; }
        bool IsSynchronized { get; }
        bool IsMember { get; }
        bool IsMeshed { get; }
        bool IsOperational { get; }
        bool IsTimedOut { get; }
        bool IsUnreachable { get; }

        /// <summary>
        /// Time of the last change to this monitor.
        /// </summary>
        DateTime LastModified { get; }
        string NetworkName { get; }
        ContingentNodeState NodeState { get; }
        /// <summary>
        /// States as first loaded, as held locally, and as reported by the node itself.
        /// </summary>
        ContingentNodeState NodeStateInitial { get; }
        ContingentNodeState NodeStateRemote { get; }
        ContingentGuardState SSV { get; }
        Subject? Subject { get; }
        SynchronizationState Synchronization { get; }
        /// <summary>
        /// Last stamp used as the starting point of synchronization.
        /// </summary>
        DateTime LastRTS { get; }
        bool WasCertIssued { get; }
        bool WasCertReceived { get; }
        bool WasServiceStatusReceived { get; }
        bool WasServiceStatusRequested { get; }
        bool WasRecoveryPerformed { get; }

        /// <summary>
        /// Fills the monitor from persisted member data.
        /// </summary>
        void LoadMember(ContingentMemberSetupData data);

        /// <summary>
        /// Registers a service endpoint
        /// </summary>
        /// <param name="sep">The descriptor being registered</param>
        /// <returns>When true, the descriptor was registered and will be preserved, otherwise false</returns>
        bool RegisterEndpoint(ServiceEndpointDescriptor sep);

        /// <summary>
        /// Start for connection state logic
        /// </summary>
        void ConnectStart();
        /// <summary>
        /// Ends the connection logic begun by ConnectStart.
        /// </summary>
        void ConnectConclude();

        /// <summary>
        /// Handles the service status response and the service status request messages.
        /// </summary>
        void ReceiveServiceStatusResponse(ServiceStatusMessage rss);
        void ReceiveServiceStatusRequest(ServiceStatusMessage request);
        /// <summary>
        /// Records the state reported by the remote node.
        /// </summary>
        void ReceiveNodeState(ContingentNodeState rs);
        /// <summary>
        /// Performs consensus injection for the node.
        /// </summary>
        bool InjectionRequest();
        /// <summary>
        /// Handles an injection received from the contingent.
        /// </summary>
        void ReceiveInject();
        /// <summary>
        /// Handles a certificate received for the node.
        /// </summary>
        void ReceiveCertificate();
    
        /// <summary>
        /// Meshing starts here and goes on with status messages passed to ReceiveMeshing.
        /// </summary>
        void StartMeshing();
        void ReceiveMeshing(StatusMessage status);

        /// <summary>
        /// StartRecovery and EndRecovery bracket one recovery.
        /// </summary>
        void StartRecovery();
        void EndRecovery();
        /// <summary>
        /// Join starts here and ends when the join response arrives.
        /// </summary>
        void StartJoin();
        void ReceiveJoinResponse();
        /// <summary>
        /// Starts synchronization from lastrts and returns the stamp that was used.
        /// </summary>
        DateTime StartSynchronization(DateTime lastrts);
        /// <summary>
        /// Applies synchronization data received from a peer.
        /// </summary>
        void SynchronizationReceived(SynchronizationData sdata);
        /// <summary>
        /// Records an error that made the node's progress fail.
        /// </summary>
        void ReportFailed(Exception error);

        /// <summary>
        /// Makes the contingent node operational
        /// </summary>
        void SetOperational();
    }

    /// <summary>
    /// The extension to a contingent node monitor interface whereby a local node is added into the context of the contingent
    /// as a 'full' member. The full member will have an SSV instance (and a persisted node ID). The local node possess the master side) of the CN-4365 certificate flow
    /// but not the necessary OGSM certificate(s)
    /// certificates will be exchanged with remote nodes in need of a joining context.
    /// </summary>
    public interface ILocalContingentNode : IContingentNodeMonitor
    {
        /// <summary>
        /// Begins injection of the local node; the result tells whether it started.
        /// </summary>
        bool StartInjection();

        /// <summary>
        /// Ends meshing for the local node; the result tells whether it finished.
        /// </summary>
        bool CompleteMeshing();
    }
}
