namespace BRIVOTEC.Network.Abstract;

/// <summary>
/// Implemented by dependency properties (extension properties) that are available off of the node
/// but who are themselves their node-facing interface
/// </summary>
public interface INetworkNodeOptions
{
    /// <summary>
    /// Returns true whether or not the callback would prefer to receive delivery of the message directly, or if
    /// the message is determined to be acceptable for relay processing the node will process
    /// </summary>
    /// <param name="message">The message that is in scenario/context for router decision maing</param>
    bool WantRelay(Message message);
}
