/*
 * Serves one binary web-socket connection as a state machine driven by queued events. Start
 * creates the protocol and enters Running, which begins a receive; each received frame is
 * deserialized into a request and queued. Requests are dispatched one at a time on separate tasks,
 * and their results, along with forwarded notifications, are queued as responses and written one
 * at a time. Receiving resumes whenever the response queue is empty. A receive error, a closed
 * socket or Stop moves the machine to Final, which raises Closed and disposes the protocol.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Runtime.Versioning;

using Common;
using Common.Stateful;

using DRATAVEL.Data;
using DRATAVEL.Security;
using DRATAVEL.Serialization;
using DRATAVEL.Network.Abstract;

namespace DRATAVEL.Network.WS
  {
  using Communication.Server.HTTP.Abstract;
  using Communication.Server.HTTP.WebSockets;
  using Diagnostics;
  using global::Serialization.S4450;

  [SupportedOSPlatform("windows")]
  internal class CUBEWebSocketService : StatefulObject, IRawSocketService, INotificationReceiver
    {
    /// <summary>
    /// Requests wait here while a dispatch is in progress; _isworking holds back the next one until
    /// a non-notification response for the current one arrives.
    /// </summary>
    private readonly WaitableEventQueue<RequestEvent>  _requestqueue;
    /// <summary>
    /// Responses wait here until the previous asynchronous write has finished, as tracked by
    /// _issending.
    /// </summary>
    private readonly WaitableEventQueue<ResponseEvent> _responsequeue;
    private readonly Lazy<ICUBEBinarySerializer>       _serializer;
    private EventHandler _closetrigger;
    /// <summary>
    /// Set while a frame wait is outstanding, so that repeated ReceiveBegin events do not start a
    /// second wait.
    /// </summary>
    private bool   _isreceiving;
    /// <summary>
    /// Instance name taken from the client's NotificationControl request and reported to the
    /// notification service.
    /// </summary>
    private string _instance;
    private bool   _isworking;
    private bool   _issending;

    protected IFunctionCallContext FCC { get; }

    public CUBEWebSocketService(IFunctionCallContext fcc)
      {
      FCC = fcc ?? throw new ArgumentNullException(nameof(fcc));

      _requestqueue  = new WaitableEventQueue<RequestEvent>();
      _responsequeue = new WaitableEventQueue<ResponseEvent>();
      _serializer    = new Lazy<ICUBEBinarySerializer>(() => DRATAVELFactory.GetSerializer());

      AddHandler<StartEvent      >(ProcessStart        );
      AddHandler<ReceiveBeginEvent     >(ProcessReceiveBegin );
      AddHandler<ReceiveCompleteEvent  >(ProcessReceiveComplete );
      AddHandler<RequestEvent    >(ProcessRequest      );
      AddHandler<ResponseEvent   >(ProcessResponse     );
      AddHandler<FlushEvent      >(ProcessSendFlush    );
      AddHandler<ErrorEvent      >(ProcessError        );
      AddHandler<CloseEvent      >(ProcessClose        );
      AddHandler<StopEvent       >(ProcessStop         );
      }

    public override string ToString() => $"{GetType().Name}({Protocol?.ID})";

    protected override bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(DRATAVELWebSocketEventsTraceFlag));

    protected bool ShowIO => ClassTrace.IsTraceEnabled(typeof(DRATAVELWebSocketIOTraceFlag));

    protected bool ShowWarnings => ClassTrace.IsTraceEnabled(typeof(DRATAVELWebSocketWarningsTraceFlag));

    private WebSocketProtocol Protocol { get; set; }

    private ICUBEBinarySerializer Serializer => _serializer.Value;

    #region IRawSocketService interface :

    event EventHandler IRawSocketService.Closed { add => _closetrigger += value; remove => _closetrigger -= value; }

    void IRawSocketService.Start(IRawSocketContext context, object rsparam) => QueueEvent(new StartEvent(context));

    void IRawSocketService.Stop(IRawSocketContext context) => QueueEvent(new StopEvent());

    #endregion

    #region INotificationReceiver interface :

    string INotificationReceiver.Instance => _instance;

    string INotificationReceiver.UserName => FCC.Ticket?.UserName ?? "anonymous";

    void INotificationReceiver.ForwardNotification(byte[] anchorkey)
      {
      var response = new NotificationIndication { AnchorKey = anchorkey };
      // Notifications share the response queue with results, but ProcessResponse does not count
      // them as the end of a dispatch.
      QueueEvent(new ResponseEvent(response));
      }

    #endregion

    #region Core state machine

    protected override void OnEnterState(StateBase snew)
      {
      base.OnEnterState(snew);

      if (snew is Running)
        {
        QueueEvent(new ReceiveBeginEvent());
        }
      else if (snew is Final)
        {
        OnEnterFinal();
        }
      }

    void OnEnterFinal()
      {
      _closetrigger?.Invoke(this, null);
      Protocol?.Dispose();
      }

    void ProcessStart(StartEvent e)
      {
      if (State is Initial)
        {
        Protocol = new WebSocketProtocol(e.Context);
        Protocol.IsBinary = true;
        // The socket's own Closed event is turned into a CloseEvent, so closing is handled by the
        // state machine like every other transition.
        Protocol.Closed += OnWebSocketClosed;

        SetState(new Running());
        }
      }

    void ProcessReceiveBegin(ReceiveBeginEvent e)
      {
      if (!_isreceiving)
        {
        _isreceiving = true;
        // The continuation runs whether or not the wait faulted; t.Exception is null on success,
        // which tells ProcessReceiveComplete to read the frame.
        Protocol.WaitForFrame().ContinueWith(t => QueueEvent(new ReceiveCompleteEvent(t.Exception)));
        }
      }

    void ProcessReceiveComplete(ReceiveCompleteEvent e)
      {
      Exception error = null;

      _isreceiving = false;

      try
        {
        if (e.Error is Exception xc)
          {
          error = xc.PruneToSignificant();
          }
        else
          {
          // Reads the frame made available by the completed wait directly from the protocol
          // stream.
          var request = Serializer.DeserializeFromStream<object>(Protocol);
          Trace(ShowIO, $"M4551-11: ----> [{request}] ...", request.ToDebugString());
          QueueEvent(new RequestEvent(request));
          }
        }
      catch (Exception x)
        {
        error = x;
        }

      // A receive failure and a deserialization failure both end in an ErrorEvent, which closes
      // the connection; no new receive is started here.
      if (error is not null)
        {
        Warning(ShowWarnings, $"W4551-06: CUBE web socket service receive failed:", error);
        QueueEvent(new ErrorEvent(error));
        }
      }

    // Receive Request methods :

    void ProcessRequest(RequestEvent e)
      {
      _requestqueue.Enqueue(e);
      FlushRequestQueue();
      }
    
    void ProcessResponse(ResponseEvent e)
      {
      try
        {
        // A response other than a notification means the previous dispatch has finished, so the
        // next queued request may start.
        if (e.Response is not NotificationIndication) _isworking = false;
        _responsequeue.Enqueue(e);
        FlushResponseQueue();
        // Flushing requests after responses lets the next queued request start once _isworking has
        // been cleared.
        FlushRequestQueue();
        }
      catch (Exception x)
        {
        QueueEvent(new ErrorEvent(x));
        }
      }

    void ProcessSendFlush(FlushEvent e)
      {
      FlushResponseQueue();
      }

    void ProcessClose(CloseEvent e)
      {
      if (State is not Final)
        {
        SetState(new Final());
        }
      }

    void ProcessError(ErrorEvent e)
      {
      Warning(ShowWarnings, $"W4551-16: CUBE web-socket [{State}] error: {e.Error.Message}", e.Error);

      if (State is not Final)
        {
        // A protocol exists only once Running has been entered, so the ProtocolError close frame
        // is sent only in that state; from Initial the machine goes straight to Final.
        if (State is Running)
          {
          Protocol.Close((int)System.Net.WebSockets.WebSocketCloseStatus.ProtocolError, e.Error.Message);
          SetState(new Final());
          }
        else
          {
          SetState(new Final());
          }
        }
      }

    void ProcessStop(StopEvent e)
      {
      // Stop has no effect once Final has been reached.
      if (State is Initial || State is Running)
        {
        SetState(new Final());
        }
      }

    void WorkDispatch(object request)
      {
      object result;

      try
        {
        if (request is NotificationControl xc)
          {
          result = WorkNotificationControl(xc);
          }
        else
          {
          result = CUBERequestDispatcher.Dispatch(FCC, request);
          }
        }
      catch (Exception x)
        {
        Warning(ShowWarnings, $"W5143-06: CUBE web-socket dispatch [{request}] error:", x);
        result = new ErrorIndication { ErrorMessage = x.ToSummaryString() };
        }
      
      QueueEvent(new ResponseEvent(result));
      }

    NotificationControl WorkNotificationControl(NotificationControl request)
      {
      var ac = request;
      _instance = ac.Instance;
      var result = new NotificationControl { Instance = _instance };

      // The instance is recorded and echoed back whether or not Enable is set, but only an enabled
      // request registers this object as a receiver.
      if (ac.Enable) FCC.Notifications.RegisterReceiver(this);
      
      return result;
      }

    void OnWebSocketClosed(object sender, EventArgs e) => QueueEvent(new CloseEvent());

    void FlushRequestQueue()
      {
      // For example, with two requests queued and none running, the first is dispatched and the
      // second waits until the first one's result reaches ProcessResponse.
      if (!_isworking && 0 < _requestqueue.Count)
        {
        _isworking = true;
        var request = _requestqueue.Dequeue().Request;
        Task.Factory.StartNew(() => WorkDispatch(request));
        }
      }

    void FlushResponseQueue()
      {
      if (!_issending && 0 < _responsequeue.Count)
        {
        _issending = true;

        var response = _responsequeue.Dequeue().Response;

        Trace(ShowIO, $"M4551-11: <---- [{response}] ...", response.ToDebugString());
        var buffer = new MemoryStream();
        Serializer.SerializeToStream(buffer, response);
        buffer.Position = 0;

        // _issending is cleared only when the asynchronous copy completes; the FlushEvent that
        // follows then sends the next queued response.
        buffer.CopyToAsync(Protocol).ContinueWith(t =>
          {
          _issending = false;
          Protocol.Flush();
          buffer.Dispose();

          if (t.Exception is not null)
            {
            QueueEvent(new ErrorEvent(t.Exception));
            }
          else
            {
            QueueEvent(new FlushEvent());
            }
          });
        }

      // Once no responses are pending, another receive is requested; _isreceiving makes this
      // harmless if a wait is already outstanding.
      if (0 == _responsequeue.Count)
        {
        QueueEvent(new ReceiveBeginEvent());
        }
      }
    
    #endregion

    #region Inner classes :

    class Running : StateBase
      {
      }

    class StartEvent : EventBase
      {
      public IRawSocketContext Context { get; }
      
      public StartEvent(IRawSocketContext context) => Context = context;
      }

    class StopEvent : EventBase
      {
      }

    class ReceiveBeginEvent : EventBase
      {
      }
    
    class ReceiveCompleteEvent : EventBase
      {
      public Exception Error;

      public ReceiveCompleteEvent(Exception exception) => Error = exception;
      }

    class RequestEvent : WaitableEventBase
      {
      public Object Request;
      
      public RequestEvent(Object request) => Request = request;
      }

    class ResponseEvent : WaitableEventBase
      {
      public Object Response { get; } 
      
      public ResponseEvent(Object result) => Response = result;
      }
    
    class FlushEvent : EventBase
      {
      }
   
    class CloseEvent : EventBase
      {
      }
   
    class ErrorEvent : EventBase
      {
      public Exception Error { get; }
      
      /// <summary>
      /// Errors are pruned on construction, so handlers see only the significant exception.
      /// </summary>
      public ErrorEvent(Exception error) => Error = error.PruneToSignificant();
      }
   
    #endregion
    }
  }
