using Common;

namespace BRIVOTEC.Consensus.Data.Persistent;

/// <summary>
/// Stored numerically; keep existing values. Values rise as a node progresses: each Wait state is
/// followed by its Ready state within the same block (for example 130 to 139), and Operational is
/// 200. Ordered comparisons therefore rely on this numbering.
/// </summary>
[PersistedEnumValues]
public enum ContingentNodeState
{ 
    /// <summary>
    /// Node has connected via a local logical connection for the purposes of performing maintenance.
    /// </summary>
    Initial =  0, 
    /// <summary>
    /// A member is in the process of doing a lookup by name and key ID for a certificate for a remote
    /// </summary>
    Lookup = 100,
    /// <summary>
    /// A member is in the process of connecting to any address which was not part of the route.
    /// </summary>
    Connecting = 105,
    /// <summary>
    /// A connection is available to the member
    /// </summary>
    Connected  = 110, 
    /// <summary>
    /// Member is waiting based on an injection request to be injectioninto the contingent, but it has not yet been injected 
    /// </summary>
    InjectionWait = 120,
    /// <summary>
    /// Node is fully injected and available as such, but not yet meshing into the contingend context.
    /// This state is entered and exited quickly but is recognizable. It is not seen as a remote state so much as just a
    /// local state for management transition only.
    /// </summary>
    InjectionReady = 129,
    MeshingWait = 130,
    MeshingReady = 139,
    RecoveryWait  = 150,
    RecoveryReady = 159,
    JoinWait = 170,
    JoinReady = 179,
    Operational = 200,
    Unreachable = 800,
    Decommissioned = 999
}
