namespace BRIVOTEC.Consensus.Data;

/// <summary>
/// Encodes the type of disposition that is available for a node to have as an identifiable initial identification
/// </summary>
public enum MasterDisposition
{
    /// <summary>
    /// Specifies that no master disposition has been assigned
    /// </summary>
    unspecified = 0,
    /// <summary>
    /// Specifies that the member represents an authoritative node relative to the master list.
    /// </summary>
    primary = 1,
    /// <summary>
    /// Specifies that the member represents a node configured as a backup authority but which may have read-only mode in how it is managed and operated.
    /// </summary>
    replica = 2
}
