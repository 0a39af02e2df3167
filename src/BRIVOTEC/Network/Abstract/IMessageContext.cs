using BRIVOTEC.Network.Logical.Processing;

namespace BRIVOTEC.Network.Abstract;

/// <summary>
/// The <see cref="IMessageContext"/> interface provides the public-facing API for access
/// to <see cref="LogicalMessageProcessor"/> instance data and methods 
/// </summary>
public interface IMessageContext : IDisposable
{
    /// <summary>
    /// Message being processed.
    /// </summary>
    Message Message { get; }
    /// <summary>
    /// Processing state the message has reached.
    /// </summary>
    MPState State { get; }
}
