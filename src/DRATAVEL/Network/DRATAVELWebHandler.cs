namespace DRATAVEL.Network
{
  using Communication.Interfaces;
  using DRATAVEL.Network.Abstract;

  /// <summary>
  /// Implements a CUBE repository HTTP handler.
  /// </summary>
  public class DRATAVELWebHandler : DRATAVELHttpHandlerBase, IHttpAsyncHandler
  {
    /// <summary>
    /// Constructor: initializes new instance with the specified parameters.
    /// </summary>
    /// <param name="dispatcher">The dispatcher.</param>
    public DRATAVELWebHandler(IWebDispatcher dispatcher) : base(dispatcher)
    {
    }
  }
}
