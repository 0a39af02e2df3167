using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Data.Persistent;
using BRIVOTEC.Network;
using DRATAVEL;
using DRATAVEL.Data;

namespace BRIVOTEC.Consensus.Database.Abstract;

/// <summary>
/// Public interface for data access on BRIVOTEC
/// </summary>
public interface IBRIVOTECDA : IDRATAVELDA
{
    /// <summary>
    /// Free text label for this data access instance.
    /// </summary>
    string Tag { get; set; }
    /// <summary>
    /// Registers an adapter (node) with establishment of the private database, establishing server session
    /// if the node is mounted
    /// </summary>
    int OpenNode(NetworkAddress affected, string networkname, string keyid, byte[] publickeyencoded, string? contingent = null);
    /// <summary>
    /// Loads a node's setup, calling back once for each key and each member it finds.
    /// </summary>
    ConsensusNodeSetupData LoadNode(NetworkAddress affected, Action<ConsensusKeySetupData> registerkey, Action<ContingentMemberSetupData> registermember);

    /// <summary>
    /// Saves the setup data of a contingent member.
    /// </summary>
    void ContingentMemberRegister(NetworkAddress activemember, ContingentMemberSetupData data);

    /// <summary>
    /// Loads the master list for a key; registerml receives it and may be null.
    /// </summary>
    void LoadMasterList(NetworkAddress activemember, ConsensusKey key, Action<MasterList>? registerml);
    /// <summary>
    /// Registers a loaded value for the key of the master list value
    /// </summary>
    void CaptureMasterList(NetworkAddress activemember, MasterList masterlist, long routingversion, long numberofkeys);

    /// <summary>
    /// Stores attachments for a key under the given stamp and returns one result per attachment.
    /// </summary>
    IEnumerable<AttachResult> CaptureAttachments(NetworkAddress affected, ConsensusKey key, DateTime mts, IEnumerable<AttachParameters> attachments);

    /// <summary>
    /// Gets the per key synchronization information and provides to peer node(s) for the information sharing and
    /// boot-strapping.
    /// Metadata synchronization between nodes is done at the per consensus key level
    /// </summary>
    SynchronizationData Synchronize(NetworkAddress activemember, NetworkAddress requestingmember, DateTime xts);

    /// <summary>
    /// Drops the stored master list for a key.
    /// </summary>
    void LooseMasterList(NetworkAddress affected, ConsensusKey key);

    /// <summary>
    /// Reads the refresh data for a node.
    /// </summary>
    RefreshData ReadRefresh(NetworkAddress affected);

    /// <summary>
    /// Reads the attachments of a key that match the query parameters.
    /// </summary>
    IEnumerable<AttachResult> ReadAttachments(NetworkAddress affected, ConsensusKey key, QueryParameters parameters);

    /// <summary>
    /// Replication status for a key given in encoded bytes.
    /// </summary>
    ConsensusReplicationStatus ReplicationStatus(byte[] consensuskey);
}
