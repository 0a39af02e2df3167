namespace BRIVOTEC.Consensus.Data;

/// <summary>
/// Identifies the intent of status being reported or communicated in a status (ping) request
/// </summary>
/// <remarks>
/// Also serves as an indication of the state of a contingent member when used as a flagged enumeration
/// </remarks>
public enum StatusIntent : int
{
    /// <summary>
    /// Values are bit flags: MeshAndRecovery is 6, Recovery plus Meshing. Certificate is 7, which
    /// carries the Injection, Recovery and Meshing bits together, so flag tests on it are not
    /// exclusive.
    /// </summary>
    None = 0,
    Injection = 1,
    Recovery = 2,
    Meshing = 4,
    MeshAndRecovery = Recovery | Meshing,
    Certificate = 7,
    Join = 8
}
