namespace BRIVOTEC.Network.Sockets.Abstract;

/// <summary>
/// Channel context interface
/// </summary>
internal interface IChannelContext
{
    /// <summary>
    /// Adapter that owns the channels.
    /// </summary>
    INetworkAdapter Adapter { get; }

    /// <summary>
    /// Used to process a buffer indication from a channel and invoke the data available event on the channel for received data
    /// </summary>
    /// <param name="channel">The incoming channel whose buffer was basically processed</param>
    void OnBufferAvailable(IncomingLogicalChannel channel);
    /// <summary>
    /// Data is ready to send on the outgoing channel.
    /// </summary>
    void OnDataAvailable(OutgoingLogicalChannel channel);
}
