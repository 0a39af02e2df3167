namespace BRIVOTEC.Network.Physical;

/// <summary>
/// Enumerates the flags values that may be present in a physical frame
/// </summary>
internal enum FrameFlags
{
    /// <summary>
    /// Bits that can be combined, so a frame can be both Start and Final.
    /// </summary>
    Start = 1,
    Final = 2,
    Data = 4
}
