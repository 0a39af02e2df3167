namespace DRATAVEL.Network
{
  using System;
  using System.Web;
  using Communication.Interfaces;
  using DRATAVEL.Network.Abstract;

  /// <summary>
  /// HTTP handler that hands each request to the CUBE web dispatcher as a call context.
  /// </summary>
  public abstract class DRATAVELHttpHandlerBase : IHttpAsyncHandler
  {
    protected IWebDispatcher Dispatcher { get; }

    public bool IsReusable => true;

    protected DRATAVELHttpHandlerBase(IWebDispatcher dispatcher)
    {
      this.Dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
    }

    public IAsyncResult BeginProcessRequest(HttpContextBase context, AsyncCallback cb, object extraData)
    {
      return Dispatcher.BeginRequest(new WebCallContext(context, Dispatcher, cb, extraData));
    }

    public void EndProcessRequest(IAsyncResult result)
    {
      Dispatcher.EndRequest(result);
    }
  }
}
