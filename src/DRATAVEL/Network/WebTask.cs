namespace DRATAVEL.Network
{
  using System;
  using System.Threading.Tasks;
  using System.Web;
  using Common;
  using DORLERIA.Streams.Abstract;
  using DRATAVEL.Exceptions;
  using DRATAVEL.Network.Abstract;
  using DRATAVEL.Security;

  /// <summary>
  /// One CUBE web API call: Start hands the task to the dispatcher, which calls Begin; OnBegin
  /// returns true when the call is done at once, else the task calls SetComplete itself later.
  /// </summary>
  public abstract class WebTask : IFunctionCallContext
  {
    private readonly TaskCompletionSource<int> _completion;

    protected WebCallContext CC { get; }

    public HttpContextBase Context => CC.HttpContext;

    public HttpRequestBase Request => Context.Request;

    public HttpResponseBase Response => Context.Response;

    /// <summary>
    /// API method name, taken from the task class name (CUBE_PUT gives PUT).
    /// </summary>
    public string Method => GetType().Name.TrimPrefix("CUBE_");

    public IAuthorizationTicket Ticket => CC.Ticket;

    public IWebDispatcher Dispatcher => CC.Dispatcher;

    public ICubeRepositoryDispatcher DispatcherR => CC.Dispatcher;

    public IDRATAVELDA DA => Dispatcher.GetDatabaseAccessor(Ticket);

    public ILocalStreamRepository LSR => Dispatcher.LSR;

    public INotificationManager Notifications => Dispatcher.Notifications;

    public object HC => Context;

    public object ConsensusNode => null;

    protected virtual bool ShowVerbose => WebTaskFactory.ShowVerbose;

    protected WebTask(WebCallContext cc)
    {
      CC = cc ?? throw new ArgumentNullException(nameof(cc));
      _completion = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public override string ToString() => GetType().Name;

    /// <summary>
    /// Schedules the task on the dispatcher; the returned task ends with the call.
    /// </summary>
    public Task Start()
    {
      Dispatcher.Schedule(this);
      return _completion.Task;
    }

    public void Begin()
    {
      if (OnBegin())
      {
        SetComplete(null);
      }
    }

    protected abstract bool OnBegin();

    /// <summary>
    /// Ends the call. A denied access is answered with 403 and its message here; other errors go
    /// to the server, which answers with their status and message.
    /// </summary>
    public virtual void SetComplete(Exception error)
    {
      if (error?.PruneToSignificant() is CubeAccessException access)
      {
        Warning(ShowVerbose, "W4914-05: CUBE method " + Method + " access denied:", access);
        Response.StatusCode = 403;
        Response.ContentType = "text/plain";
        Response.Write(access.Message);
        error = null;
      }

      if (error == null)
      {
        _completion.TrySetResult(0);
      }
      else
      {
        _completion.TrySetException(error);
      }
    }

    protected void Check(bool condition, string message = null)
    {
      if (!condition)
      {
        throw new ApplicationException(message ?? "E4267-16: CUBE web task check failed.");
      }
    }

    protected internal void Trace(bool condition, string message, params object[] data)
    {
      if (condition)
        Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
    }

    protected internal void Warning(bool condition, string message, params object[] data)
    {
      if (condition)
        Log.CreateWarning().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
    }
  }
}
