namespace BRIVOTEC.Network;

/// <summary>
/// Public-facing async task-based interface for transacting with a network node
/// </summary>
public interface INetworkNodeAsync : INetworkNode
{
    /// <summary>
    /// Asynchronous Transact; the array may be empty.
    /// </summary>
    Task<Message[]> TransactAsync(Message message);
}
