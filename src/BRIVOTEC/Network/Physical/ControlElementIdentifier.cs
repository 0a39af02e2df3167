namespace BRIVOTEC.Network.Physical;

/// <summary>
/// Identifies control elements on controlled routing (control) frames
/// </summary>
public enum ControlElementIdentifier
{
    /// <summary>
    /// Identifiers are not contiguous, for example 17 and 19.
    /// </summary>
    AdapterData = 0,
    RoutingData= 1,
    RoutingAck= 2,
    RelayMessage = 17,
    DataAck=19
}
