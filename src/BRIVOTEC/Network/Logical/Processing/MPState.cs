/*
 * Lists the stages a message being processed reports through IMessageContext.State.
 */
namespace BRIVOTEC.Network.Logical.Processing;

/// <summary>
/// Identifies the message processor state
/// </summary>
public enum MPState
{
    Initial = 0,
    /// <summary>
    /// These values are numbered differently from MPAction, where Register is 2, so the two enums
    /// must not be cast into each other.
    /// </summary>
    Register = 1,
    RecipientWait = 2,
    Routing = 3,
    Authentication = 4,
    Dispatch = 5,
    WaitMessage = 6,
    TranslateIncoming = 7,
    Convey = 8,
    Execute = 9,
    Transmit = 10,
    Deliver = 11,
    Connector = 12,
    Failed = 13,
    Completed=14
}
