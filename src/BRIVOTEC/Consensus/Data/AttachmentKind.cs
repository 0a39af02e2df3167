namespace BRIVOTEC.Consensus.Data;

/// <summary>
/// Represents the states that an attachment can be in.
/// </summary>
public enum AttachmentKind
{
    /// <summary>
    /// The attachment state or table is unspecified
    /// </summary>
    Unspecified = 0, 
    /// <summary>
    /// The attachment is committed from the master list
    /// </summary>
    MasterList = 1,
    /// <summary>
    /// The attachment is committed or considered to be committed to a persisted store
    /// </summary>
    Persisted = 2,
    /// <summary>
    /// The attachment is insertoed into the attachments collection for the master list, but is in the process of being
    /// committed to a persisted store.
    /// </summary>
    Volatile = 3
}
