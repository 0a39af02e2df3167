namespace BRIVOTEC.Consensus.Data;

/// <summary>
/// Encodes the congregation direction where each node other than the head and the tail
/// of the congregation has a direction value.
/// </summary>
public enum CongregationDirection
{
    /// <summary>
    /// Members that are neither head nor tail of the congregation have a direction; values start at
    /// 1, so 0 means none was set.
    /// </summary>
    Left = 1,
    Right = 2
}
