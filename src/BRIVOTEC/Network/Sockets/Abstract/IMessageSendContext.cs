using BRIVOTEC.Network.Physical;

namespace BRIVOTEC.Network.Sockets.Abstract;

/// <summary>
/// Provides support for a message settler to process an event upon completion of any given message conveyance
/// </summary>

internal interface IMessageSendContext
{
    /// <summary>
    /// Gets the message that was the basis for transmission - for logging and validation purposes
    /// </summary>
    RelayMessage Message { get; }
    /// <summary>
    /// Error is null when the transmission succeeded.
    /// </summary>
    void Complete(Exception error);
}
