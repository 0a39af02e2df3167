namespace BRIVOTEC.Components.SocketProxy.Abstract;

/// <summary>
/// The component that runs the events of its proxy contexts one at a time.
/// </summary>
internal interface ISocketProxyService
{
    /// <summary>
    /// Queues the event for its context and returns it.
    /// </summary>
    T QueueEvent<T>(T e);
}
