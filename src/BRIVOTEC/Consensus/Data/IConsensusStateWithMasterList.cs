namespace BRIVOTEC.Consensus.Data;

/// <summary>
/// Interface for holding a MasterList instance for internal use in the management processing for consensus
/// </summary>
internal interface IConsensusStateWithMasterList
{
    /// <summary>
    /// The master list held by the consensus state.
    /// </summary>
    MasterList ML { get; }
}
