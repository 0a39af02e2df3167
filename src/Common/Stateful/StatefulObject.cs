/*
 * Base for objects whose behaviour is driven by a private event state machine. Subclasses define
 * states from StateBase, register handlers per event type with AddHandler, and post events with
 * QueueEvent. The nested Machine is given a new Initial as its starting state. After each state
 * change it optionally logs and then calls OnStateChanged, which runs OnExitState and then
 * OnEnterState. Logging is switched by the ShowEvents and ShowState overrides and all goes through
 * SubmitLog.
 */
namespace Common.Stateful
{
  #region Namespaces

  using System;

  #endregion

  public abstract class StatefulObject : IDisposable
  {
    #region StatefulObject.Construction

    public StatefulObject()
    {
      // The debug tag uses the runtime type name, so each subclass is labelled with its own name
      // rather than StatefulObject.
      _machine = new Machine(this) { DebugTag = GetType().Name };
    }

    #endregion

    #region StatefulObject.State

    protected abstract class StateBase
    {
      #region StatefulObject.State.Construction

      protected StateBase()
      {
      }

      #endregion

      #region StatefulObject.State.Implementation

      /// <summary>
      /// Returning the type name makes log lines show state classes by name, e.g. state [Initial].
      /// </summary>
      public override string ToString()
      {
        return GetType().Name;
      }

      #endregion
    }

    protected sealed class Initial : StateBase
    {
      #region StatefulObject.Initial.Construction

      public Initial()
      {
      }

      #endregion
    }

    protected sealed class Final : StateBase
    {
      #region StatefulObject.Final.Construction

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

    /// <summary>
    /// The machine decides what a change means; OnStateChanged is reached through
    /// Machine.OnAfterStateChange.
    /// </summary>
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

    protected abstract class WaitableEventBase : WaitableEventAsyncResult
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

    protected abstract class WaitableEventTaskBase<P,R>
    : WaitableEventTask2<P,R>
    {
      #region WaitableEventTaskBase

      protected WaitableEventTaskBase(P parameters)
      : base(parameters)
      {
      }

      #endregion

      #region WaitableEventTaskBase [Implementation]

      public override string ToString()
      {
        return GetType().Name;
      }

      #endregion
    }

    protected abstract class WaitableTaskEvent : WaitableEventTaskBase<int>
    {
    }

    /// <summary>
    /// Returns the same event object, so a caller can queue a waitable event and wait on it in one
    /// expression.
    /// </summary>
    protected T QueueEvent<T>(T e)
    {
      _machine.QueueEvent(e);
      return e;
    }

    /// <summary>
    /// Handlers are keyed by the event type E, so each event class gets its own handler method.
    /// </summary>
    protected void AddHandler<E>(Action<E> a)
    {
      _machine.AddHandler(a);
    }

    #endregion

    #region StatefulObject.Virtual

    /// <summary>
    /// By default the old state is exited before the new one is entered; an override that skips the
    /// base call loses both hooks.
    /// </summary>
    protected virtual void OnStateChanged(StateBase sold,StateBase snew)
    {
      OnExitState(sold);
      OnEnterState(snew);
    }

    protected virtual void OnEnterState(StateBase snew)
    {
    }

    protected virtual void OnExitState(StateBase sold)
    {
    }

    #endregion

    #region StatefulObject.Properties&Fields

    protected bool IsProcessing
    {
      get
      {
        return _machine.IsProcessing;
      }
    }

    private readonly Machine _machine;

    #endregion

    #region StatefulObject.Private members

    private class Machine : EventStateMachine<object,StateBase>
    {
      #region Machine.Construction

      public Machine(StatefulObject parent)
      : base(new Initial())
      {
        _parent = parent;
      }

      #endregion

      #region Machine.Implementation

      public override string ToString()
      {
        return _parent?.ToString() + ":Machine";
      }

      #endregion

      #region Machine.Protected

      /// <summary>
      /// Logs after each processed event only when ShowEvents is on and ShouldShowEvent accepts the
      /// event; the State shown is the one after processing.
      /// </summary>
      protected override void OnAfterEventProcess(object e)
      {
        base.OnAfterEventProcess(e);

        if (_parent.ShowEvents && _parent.ShouldShowEvent(e))
          _parent.SubmitLog(Log.CreateDebug().WithHeader("[{0,-30}] state [{1,-30}] ----- [{2}]",_parent,State,e));
      }

      /// <summary>
      /// The log line is written before OnStateChanged, so it precedes any output from the exit and
      /// enter hooks; either flag turns it on.
      /// </summary>
      protected override void OnAfterStateChange(StateBase sold,StateBase snew)
      {
        base.OnAfterStateChange(sold,snew);

        if (_parent.ShowState || _parent.ShowEvents)
          _parent.SubmitLog(Log.CreateDebug().WithHeader("[{0,-30}] state [{1,-30}] ====> [{2}]",_parent,sold,snew));

        _parent.OnStateChanged(sold,snew);
      }

      #endregion

      #region Machine.Private

      private readonly StatefulObject _parent;

      #endregion
    }

    #endregion

    #region IDisposable Members

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    #endregion

    #region IDisposable Members

    private bool _disposed;

    /// <summary>
    /// The flag makes the machine disposed at most once across repeated calls; a call with
    /// disposing false does nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (disposing && !_disposed)
      {
        _disposed = true;

        // dispose children.
        _machine.Dispose();
      }
    }

    #endregion

    #region StatefulObject.Implementation

    public override string ToString()
    {
      return GetType().Name;
    }

    #endregion

    #region Exceptions

    /// <summary>
    /// Event and state logging are off unless a subclass overrides these.
    /// </summary>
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

    /// <summary>
    /// Logs at warning severity, but only when condition is true, like Trace.
    /// </summary>
    protected void Warning(bool condition,string message,params object[] data)
    {
      Trace(condition,LogSeverity.warning,message,data);
    }

    protected void Trace(bool condition,string message,params object[] data)
    {
      if (condition)
        SubmitLog(Log.CreateDebug().WithHeader("[{0,-30}] {1}",this,message).WithData(data));
    }

    protected void Trace(bool condition,LogSeverity severity,string message,params object[] data)
    {
      if (condition)
        SubmitLog(Log.Create(severity).WithHeader("[{0,-30}] {1}",this,message).WithData(data));
    }

    /// <summary>
    /// The current State is included, so the log shows which state had no handler for the event.
    /// </summary>
    protected void ReportUnhandledEvent(object e)
    {
      SubmitLog(Log.CreateWarning().WithHeader("[{0,-30}] W4035-06: event [{1}] not handled in state [{2}].",this,e,State));
    }

    /// <summary>
    /// Filter applied to event logging only when ShowEvents is on; the default accepts every event.
    /// </summary>
    protected virtual bool ShouldShowEvent(object e)
    {
      return true;
    }

    /// <summary>
    /// Every log message in this class goes through here, so a subclass can redirect or filter all
    /// of them in one place.
    /// </summary>
    protected virtual void SubmitLog(ILogMessageTemplate log)
    {
      log.Submit();
    }

    #endregion

    #region Ensure APIs

    /// <summary>
    /// These guards throw InvalidOperationException according to the machine's IsProcessing flag,
    /// for methods that must or must not run during event handling.
    /// </summary>
    protected void EnsureIsProcessing()
    {
      if (!IsProcessing)
        throw new InvalidOperationException("E5019-10: must be event-processing.");
    }

    protected void EnsureNotProcessing()
    {
      if (IsProcessing)
        throw new InvalidOperationException("E5019-90: must NOT be event-processing.");
    }

    #endregion
  }
}
