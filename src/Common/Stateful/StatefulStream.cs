/*
 * Base for a System.IO.Stream whose operations are modelled as events on a private state machine.
 * Reads, writes, seeks, flushes and disposal are event classes that subclasses queue with
 * QueueEvent and handle through AddHandler. IO events carry a buffer window, and Consume moves it
 * forward. Dispose only queues a DisposeEvent; its handler moves to Final, and entering Final
 * disposes the base stream and the machine. Completion of user asynchronous IO is sent to
 * DeferredCompletionWorker.
 */
namespace Common.Stateful
{
  #region Namespaces

  using System;

  #endregion

  public abstract class StatefulStream : System.IO.Stream
  {
    #region StatefulStream.Construction

    public StatefulStream()
    {
      _machine = new Machine(this) { DebugTag = this.GetType().Name };

      // Disposal handling is registered here, so every subclass reaches Final through disposal
      // without a handler of its own.
      AddHandler<DisposeEvent>(ProcessDispose);
    }

    #endregion

    #region StatefulStream.States

    protected abstract class StateBase
    {
      #region StatefulStream.State.Construction

      protected StateBase()
      {
      }

      #endregion

      #region StatefulStream.State.Implementation

      public override string ToString()
      {
        return GetType().Name;
      }

      #endregion
    }

    protected sealed class Initial : StateBase
    {
      #region StatefulStream.Initial.Construction

      public Initial()
      {
      }

      #endregion
    }

    protected sealed class Writing : StateBase
    {
      #region StatefulStream.Writing.Construction

      public Writing()
      {
      }

      #endregion
    }

    protected sealed class Reading : StateBase
    {
      #region StatefulStream.Reading.Construction

      public Reading()
      {
      }

      #endregion
    }

    protected sealed class Final : StateBase
    {
      #region StatefulStream.Final.Construction

      public Final()
      {
      }

      #endregion
    }

    protected StateBase State
    {
      get
      {
        return _machine.State;
      }
    }

    protected void SetState(StateBase snew)
    {
      _machine.SetState(snew);
    }

    #endregion

    #region StatefulObject.Event

    protected abstract class EventBase
    {
      #region StatefulObject.EventBase.Construction

      protected EventBase()
      {
      }

      #endregion

      #region StatefulObject.EventBase.Implementation

      public override string ToString()
      {
        return GetType().Name;
      }

      #endregion
    }

    protected internal abstract class WaitableEventBase : WaitableEventAsyncResult
    {
      #region WaitableEventBase

      public override string ToString()
      {
        return GetType().Name;
      }

      #endregion
    }

    protected abstract class WaitableEventTaskBase<R> : WaitableEventTask<R>
    {
      #region WaitableEventTaskBase

      public override string ToString()
      {
        return GetType().Name;
      }

      #endregion
    }

    protected internal abstract class IoEventBase : WaitableEventBase
    {
      #region WaitableIoBase.Construction

      /// <summary>
      /// Synchronous form: there is no callback and IsAsynchronous stays false. InitialCount keeps
      /// the requested size while Count and Offset move as bytes are consumed.
      /// </summary>
      public IoEventBase(byte[] buffer,int offset,int count,bool user)
      {
        InitialCount = count;
        IsUserRequest = user;
        Buffer = buffer;
        Offset = offset;
        Count = count;
      }

      /// <summary>
      /// Asynchronous form: stores the callback and AsyncState for IAsyncResult use. IsUserRequest
      /// is not set here, so it stays false unless a subclass sets it, and CompleteWaitableEvent
      /// then completes the event inline.
      /// </summary>
      public IoEventBase(byte[] buffer,int offset,int count,AsyncCallback callback,object state)
      {
        Callback = callback;
        AsyncState = state;

        IsAsynchronous = true;

        InitialCount = count;

        Buffer = buffer;
        Offset = offset;
        Count = count;
      }

      #endregion

      #region WaitableIoBase.Properties&Fields

      public byte[] Buffer
      {
        get;
      }

      public int Offset
      {
        get;
        private set;
      }

      public int Count
      {
        get;
        private set;
      }

      public int InitialCount
      {
        get;
      }

      public bool IsUserRequest
      {
        get;
        protected set;
      }

      public bool IsAsynchronous
      {
        get;
        set;
      }

      protected AsyncCallback Callback
      {
        get;
      }

      #endregion

      #region WaitableIoBase.Implementation

      /// <summary>
      /// Clamps to Count so Count never goes below zero. Example: Count 10, Offset 0, Consume(4)
      /// gives Count 6, Offset 4; Consume(20) then gives Count 0, Offset 10.
      /// </summary>
      public void Consume(int bytes)
      {
        bytes = Math.Min(bytes,Count);

        Count -= bytes;
        Offset += bytes;
      }

      /// <summary>
      /// The callback runs after the base completion and receives the event itself as the
      /// IAsyncResult.
      /// </summary>
      public override void Complete(Exception error)
      {
        base.Complete(error);

        Callback?.Invoke(this);
      }

      #endregion
    }

    protected internal class ReadEvent : IoEventBase
    {
      #region ReadEvent.Construction

      public ReadEvent(byte[] buffer,int offset,int count,bool user = true)
      : base(buffer,offset,count,user)
      {
      }

      #endregion

      #region ReadEvent.Data members

      public int Result;
      public bool IsAtEndOfStream;

      public override string ToString()
      {
        // Shows the requested count, the result and the completion state, e.g. ReadEvent(4096,
        // 512, True).
        return $"{base.ToString()}({InitialCount}, {Result}, {IsCompleted})";
      }

      #endregion
    }

    protected internal class WriteEvent : IoEventBase
    {
      #region WriteEvent.Construction

      public WriteEvent(byte[] buffer,int offset,int count,bool user = true)
      : base(buffer,offset,count,user)
      {
      }

      #endregion
    }

    protected class SeekEvent : WaitableEventBase
    {
      #region SeekEvent.Construction

      public SeekEvent(System.IO.SeekOrigin origin,long position)
      {
        Origin = origin;
        Position = position;
      }

      #endregion

      #region SeekEvent.Data members

      public readonly System.IO.SeekOrigin Origin;
      public readonly long Position;
      /// <summary>
      /// Position and Origin are fixed at construction; Result is a writable field for the
      /// resulting position.
      /// </summary>
      public long Result;

      #endregion
    }

    protected class FlushEvent : WaitableEventTaskBase<int>
    {
      #region FlushEvent.Construction

      public FlushEvent()
      {
      }

      #endregion
    }

    protected class DisposeEvent : WaitableEventBase
    {
      #region DisposeEvent.Construction

      public DisposeEvent()
      {
      }

      #endregion
    }

    #endregion

    #region StatefulStream.Protected

    protected virtual bool ShowEvents
    {
      get
      {
        return false;
      }
    }

    protected virtual bool ShowState
    {
      get
      {
        return false;
      }
    }

    protected virtual void OnStateChanged(StateBase sold,StateBase snew)
    {
      OnExitState(sold);
      OnEnterState(snew);
    }

    protected virtual void OnEnterState(StateBase snew)
    {
      if (snew is Final)
        OnEnterFinal();
    }

    protected virtual void OnExitState(StateBase sold)
    {
    }

    /// <summary>
    /// base.Dispose(true) is Stream's own Dispose, reached only on entering Final and not from the
    /// override below; the machine is disposed after it.
    /// </summary>
    protected virtual void OnEnterFinal()
    {
      base.Dispose(true);

      // dispose children.
      _machine.Dispose();
    }

    #endregion

    #region StatefulStream.State Event Handling

    /// <summary>
    /// The guard avoids a second transition to Final when the stream is already there.
    /// </summary>
    private void ProcessDispose(DisposeEvent e)
    {
      if (!(State is Final))
        SetState(new Final());
    }

    #endregion

    #region StatefulStream.Implementation

    protected T QueueEvent<T>(T e)
    {
      _machine.QueueEvent(e);
      return e;
    }

    protected void AddHandler<E>(Action<E> a)
    {
      _machine.AddHandler(a);
    }

    #endregion

    #region StatefulStream.Overrides

    /// <summary>
    /// Disposal is deferred: this only queues a DisposeEvent, and teardown happens when the machine
    /// processes it and enters Final. WasDisposed turns later Dispose or Close calls into no-ops.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (!WasDisposed)
      {
        WasDisposed = true;

        if (!(State is Final))
          QueueEvent(new DisposeEvent());
      }
    }

    #endregion

    #region StatefulStream.Properties&Fields

    protected bool IsProcessing
    {
      get
      {
        return _machine.IsProcessing;
      }
    }

    protected bool WasDisposed
    {
      get;
      private set;
    }

    private readonly Machine _machine;

    #endregion

    #region StatefulStream.Private members

    /// <summary>
    /// User asynchronous requests complete on the DeferredCompletionWorker thread, so their
    /// callbacks run outside the machine's event handling; every other event completes inline on
    /// the current thread.
    /// </summary>
    protected void CompleteWaitableEvent(IoEventBase e,Exception error)
    {
      if (e.IsUserRequest && e.IsAsynchronous)
        DeferredCompletionWorker.Instance.QueueWork(() => e.Complete(error));
      else
        e.Complete(error);
    }

    private class Machine : EventStateMachine<object,StateBase>
    {
      #region Machine.Construction
      public Machine(StatefulStream parent)
      : base(new Initial())
      {
        _parent = parent;
      }

      #endregion

      #region Machine.Protected

      protected override void OnBeforeEventProcess(object e)
      {
        base.OnBeforeEventProcess(e);
      }

      protected override void OnAfterEventProcess(object e)
      {
        base.OnAfterEventProcess(e);

        if (_parent.ShowEvents)
          Log.Debug("[{0,-30}] state [{1,-30}] ----- [{2}]",_parent,State,e);
      }

      protected override void OnAfterStateChange(StateBase sold,StateBase snew)
      {
        base.OnAfterStateChange(sold,snew);

        // Logs when either flag is on, then calls OnStateChanged, so the enter and exit hooks,
        // including entering Final, run after the log line.
        if (_parent.ShowState || _parent.ShowEvents)
          Log.Pimp("[{0,-30}] state [{1,-30}] ====> [{2}]",_parent,sold,snew);

        _parent.OnStateChanged(sold,snew);
      }

      #endregion

      #region Machine.Private

      private readonly StatefulStream _parent;

      #endregion
    }

    /// <summary>
    /// Writes straight to the log, and includes the current state to show where the event had no
    /// handler.
    /// </summary>
    protected void ReportUnhandledEvent(object e)
    {
      Log.CreateWarning().WithHeader("[{0,-30}] W4051-23: event [{1}] not handled in state [{2}].",this,e,State).Submit();
    }

    protected virtual bool ShouldShowEvent(object e)
    {
      return true;
    }

    #endregion
  }
}
