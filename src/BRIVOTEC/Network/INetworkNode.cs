namespace BRIVOTEC.Network;

/// <summary>
/// A synchronous public interface to transact one synchronous multicast message
/// and return the one or more value(s) in a collection that are provided this
/// function has ended the transactional response.
/// </summary>
public interface INetworkNode
{
    /// <summary>
    /// Address at which the node receives messages.
    /// </summary>
    NetworkAddress Address { get; }
    /// <summary>
    /// Transacts with an instance, returning none, one, or more values in a return moniker
    /// </summary>
    IEnumerable<Message> Transact(Message message);
}
