using System;

using SQL2DB;
using SQL2DB.Op;
using SQL2DB.Op.Schema;
using SQL2DB.Interop;
using SQL2DB.Factory;
using SQL2DB.Exceptions;
using SQL2DB.Interfaces;
using SQL2DB.LogicalSchema;
using SQL2DB.PhysicalSchema;

using Common;

namespace SQL2DB.Engine.Implementation
{
  using static Engine00Abstract;

  // INTERFACE WITH THE CLIENTS (API) ============================
  //
  internal abstract class Engine01State : Engine00Abstract
  {
    #region STATE MACHINE

    // Private, this class extends Abstract engine with a state machine.

    readonly Machine _machine;

    /// <summary>
    /// Event-driven state machine that forwards state-change notifications and event tracing to the
    /// owning engine.
    /// </summary>
    class Machine : EventStateMachine<object,StateBase>
    {
      readonly Engine01State _parent;

      protected override bool ShowWarnings { get { return true; } }

      public Machine(Engine01State parent) : base(new Closed())
      {
        _parent = parent;
      }

      protected override void OnAfterStateChange(StateBase sold, StateBase snew)
      {
        base.OnAfterStateChange(sold, snew);

        if (_parent.ShowEvents || _parent.ShowState)
        {
          Log.Pimp("[{0,-30}] state [{1,-30}] ====> [{2}]", _parent, sold, snew);
        }

        // Runs after the base transition, so subclass lifecycle hooks see the new state already
        // installed.
        _parent.OnStateChanged(sold, snew);
      }

      protected override void OnBeforeEventProcess(object e)
      {
        if (_parent.ShowEvents && !OmitEventTrace(e))
        {
          Log.Debug("[{0,-30}] +++++ [{1,-30}] +++++ [{2}]", _parent, State, e);
        }

        base.OnBeforeEventProcess(e);
      }

      protected override void OnAfterEventProcess(object e)
      {
        base.OnAfterEventProcess(e);

        if (_parent.ShowEvents && !OmitEventTrace(e))
        {
          Log.Debug("[{0,-30}] ----- [{1,-30}] ----- [{2}]{3}.", _parent, State, e, (e is WaitableEvent ? ((WaitableEvent) e).IsCompleted ? "" : " (pending)" : ""));
        }
      }

      /// <summary>
      /// These high-frequency events are left out of the per-event trace even when event tracing is
      /// on.
      /// </summary>
      bool OmitEventTrace(object e)
      {
        return
          (e is ParseSQLEvent) ||
          (e is ExecuteEvent) ||
          (e is ExecuteCompleteEvent) ||
          (e is CatalogActionEvent) ||
          (e is SchemaReceivedEvent) ||
          (e is SchemaLoadedEvent);
      }
    }

    protected void SetState(StateBase snew)
    {
      _machine.SetState(snew);
    }

    /// <summary>
    /// Returns the same event so callers can queue it and keep a handle to wait on or complete.
    /// </summary>
    protected T QueueEvent<T>(T e)
    {
      _machine.QueueEvent(e); return e;
    }

    protected void AddHandler<T>(Action<T> a)
    {
      _machine.AddHandler<T>(a);
    }

    protected override StateBase State
    {
      get { return _machine.State; }
    }

    protected override bool IsProcessing
    {
      get { return _machine.IsProcessing; }
    }

    #endregion

    // Create instance of state engine with state machine.
    //
    protected Engine01State()
    {
      // The machine must exist before any handler is registered, because AddHandler forwards to
      // it.
      _machine = new Machine(this);

      AddHandler<CatalogActionEvent>(ProcessCatalogAction);
      AddHandler<ErrorEvent>(ProcessError);

      // Registers before any state change; the matching unregister happens on the first entry into
      // Closed from another state.
      EngineManager.Instance.RegisterInstance(this);
    }

    // Lifecycle event
    //
    protected virtual void OnStateChanged(StateBase sold, StateBase snew)
    {
      // Only a transition into Closed from a different state unregisters, so Closed to Closed does
      // not unregister twice.
      if ((sold is Closed == false) && (snew is Closed))
      {
        EngineManager.Instance.UnRegisterEngine(this);
      }

      if (snew is Failed)
      {
        OnEnterFailed(snew as Failed);
      }
    }

    // Lifecycle event
    //
    protected virtual void OnEnterFailed(Failed failed)
    {
      var ex = failed.Error;

      // The error may be null here; the type name and the message are null-guarded.
      Log
        .CreateError()
        .WithHeader("E4632-26: SQL2DB engine error [{0}] in state [{1}]: {2}", ex?.GetType()?.Name, failed.Previous, ex?.Message)
        .WithExceptionData(ex)
        .Submit();
    }

    // Any unhandled error thrown in a state machine event
    // is reported back to the parent engine via an error event and ends up here.
    //
    void ProcessError(ErrorEvent e)
    {
      // Guards against replacing an existing Failed state, so the first error and its previous
      // state are kept.
      if (State is Failed == false)
      {
        SetState(new Failed(State, e.Error));
      }
    }

    // Subclasses should call this to ensure they don't enter asynchronous
    // paths with processing in undefined state i.e. processing events out of order.
    //
    protected override void ValidateEventProcessing(bool isprocessing)
    {
      // Throws when the caller runs on the wrong side of event processing, for example worker code
      // running inside a handler.
      if (_machine.IsProcessing != isprocessing)
      {
        throw new InvalidOperationException("E2124-17: event processing validation, " + (isprocessing ? "expected to be in an event handler" : "expected not to be in event handler") + ".");
      }
    }
  }    
}
