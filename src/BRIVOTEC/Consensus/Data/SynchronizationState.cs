using Common;

namespace BRIVOTEC.Consensus.Data;

/// <summary>
/// Indicates the state of the node relative to other nodes in the contingent
/// </summary>
[PersistedEnumValues]
public enum SynchronizationState
{
    /// <summary>
    /// Indicates that a member cannot be synchronized and previously my have attempted recovery but failed
    /// </summary>
    NotStarted = 0,
    /// <summary>
    /// Indicates that a member is currently synchronizing and not complete, though it has also been able to
    /// </summary>
    Pending = 1,
    /// <summary>
    /// Indicates that a member attempted a recovery at some point and the operation ended up failing
    /// </summary>
    Failed = 2,
    /// <summary>
    /// Indicates that a member is considered to be synchronized due to the document trail, the LMA and LMM and also the
    /// master lists having been reconciled between the members
    /// </summary>
    Completed = 3
}
