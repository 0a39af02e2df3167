namespace BRIVOTEC.Network.Physical;

/// <summary>
/// Provides flag identifiers for the physical frame's 'bitmap' indications
/// </summary>
public enum FrameBitmap
{
    /// <summary>
    /// Bits in the frame bitmap; ControlData is the high bit 0x8000.
    /// </summary>
    SLCN = 0x01,
    RLCN = 0x02,
    Flags = 0x04,
    Data = 0x08,
    ControlData=0x8000,
}
