namespace BRIVOTEC.Network.Logical.Processing;

/// <summary>
/// Identifies the message processor action
/// </summary>
internal enum MPAction
{
    /// <summary>
    /// Next action the message processor takes.
    /// </summary>
    Discard=0,
    Continue=1,
    Register=2,
    RecipientWait=3,
    RouteWait=4,
    Authenticate=5,
    MessageWait=6,
    MessageToRoute=7,
    MessageToNode=8,
    Close=9,
    MessageTranslate=10,
    SendToConnector=11
}
