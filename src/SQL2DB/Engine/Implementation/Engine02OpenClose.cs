/*
 * Runs the open and close lifecycle on the event state machine. An OpenEvent in Closed moves to
 * Installing. Entering Installing starts the installation check, and a positive
 * InstallationResultEvent calls StartConnect, which goes to Connecting or straight to
 * SchemaInitialization. Entering SchemaInitialization queues a ValidateSchemaEvent. Open and close
 * requests that arrive while a state is transitioning are parked and completed when a state
 * implementing ICompleteTransition is entered. At that point, parked execute and schema requests
 * are also queued again. Each handler completes its event in a finally block unless the event was
 * parked.
 */
using System;
using System.Threading;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

using SQL2DB;
using SQL2DB.Op;
using SQL2DB.Op.Schema;
using SQL2DB.Interop;
using SQL2DB.Records;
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
  internal abstract class Engine02OpenClose : Engine01State
  {
    /// <summary>
    /// Open and close events parked while the state is ITransitioning; all are completed without an
    /// error on entry to an ICompleteTransition state.
    /// </summary>
    readonly WaitableEventQueue<WaitableEvent> _transitionwaiters;

    /// <summary>
    /// Requests parked by derived classes while the schema is being reloaded (catalog actions and
    /// parse requests in SchemaWait or SchemaPending).
    /// </summary>
    protected WaitableEventQueue<WaitableEvent> _schemawaiters = new WaitableEventQueue<WaitableEvent>();

    /// <summary>
    /// Execute requests that could not run in the state they arrived in; they are queued back into
    /// the machine after each completed transition, so they are judged again in the new state.
    /// </summary>
    protected readonly WaitableEventQueue<ExecuteEvent> _executewaiters = new WaitableEventQueue<ExecuteEvent>();

    /// <summary>
    /// Counts calls to StartConnect over the engine's life; only the call that raises it to exactly
    /// 1 runs OnConnectingFirstTime.
    /// </summary>
    int _opencount = 0;

    public override bool IsOpen { get { return State is Opened; } }

    // Create instance of state machine + library.
    //
    protected Engine02OpenClose()
    {
      _transitionwaiters = new WaitableEventQueue<WaitableEvent>();

      AddHandler<OpenEvent>(ProcessOpen);
      AddHandler<ConnectCompleteEvent>(ProcessConnectComplete);
      AddHandler<InstallationResultEvent>(ProcessInstallationResult);
      AddHandler<CloseEvent>(ProcessClose);
    }

    #region ENGINE LIFECYCLE

    // Subclasses should override this for specific state changes.
    //
    protected override void OnStateChanged(StateBase sold, StateBase snew)
    {
      // Main thread transition.

      base.OnStateChanged(sold, snew);

      // The base call runs first, so registration and Failed handling are done before any
      // transition waiter is released.
      if (snew is ICompleteTransition)
      {
        OnEnterTransitionComplete(snew);
      }

      if (snew is Installing)
      {
        InstallationStart();
      }

      // Validation runs as a separate event on the machine rather than inside this state change.
      if (snew is SchemaInitialization)
      {
        QueueEvent(new ValidateSchemaEvent(null));
      }
    }

    // Lifecycle event
    //
    void OnEnterTransitionComplete(StateBase snew)
    {
      // Completes every parked open and close event with no error.
      _transitionwaiters.Complete(null, null);

      // Requeue any transition-waiters into new state.

      _executewaiters.Requeue(e => QueueEvent(e));
      // Each requeued event passes through its handler again, and parks again if the new state
      // still cannot take it.
      _schemawaiters.Requeue(e => QueueEvent(e));
    }

    // Lifecycle event
    //
    void InstallationStart()
    {
      // Both branches end in an InstallationResultEvent, so the Installing state always gets a
      // result to act on.
      if (IsInstallationSupported)
      {
        var e = new CheckInstallationEvent();

        // The completion callback only queues events, so the outcome is handled by the machine's
        // handlers and not in the callback itself.
        e.OnComplete += (sender, args) =>
        {
          InstallationComplete(e);
        };

        QueueEvent(e);
      }
      else
      {
        QueueEvent(new InstallationResultEvent()
        {
          IsInstalled = true,
          Status = null
        });
      }
    }

    // Lifecycle event
    //
    void InstallationComplete(CheckInstallationEvent e)
    {
      var ex = e.Error;

      // An error goes through ProcessError, which moves the engine to Failed.
      if (ex != null)
      {
        QueueEvent(new ErrorEvent(ex));
      }
      else
      {
        QueueEvent(new InstallationResultEvent()
        {
          Status = e.Status,
          IsInstalled = true
        });
      }
    }

    // Lifecycle event
    //
    void StartConnect()
    {
      // Interlocked.Increment returns the new value, so only the first call sees 1.
      if (1 == Interlocked.Increment(ref _opencount))
      {
        OnConnectingFirstTime();
      }

      // A throw from here or from BeginConnect is caught by ProcessInstallationResult and turned
      // into an ErrorEvent.
      ValidateBeforeOpen();

      // True means the connection finished at once, so Connecting and its ConnectCompleteEvent are
      // skipped.
      if (BeginConnect() == false)
      {
        SetState(new Connecting());
      }
      else
      {
        SetState(new SchemaInitialization());
      }
    }
    #endregion

    #region ONE-TIME INSTALLATION PROCESSING

    // PRIVATE

    void ProcessInstallationResult(InstallationResultEvent e)
    {
      try
      {
        if (State is Installing)
        {
          if (e.IsInstalled)
          {
            // Either was installed or is now installed.
            //
            StartConnect();
          }
          else
          {
            // Check error state.
            //
            SetState(new Failed(State, new DatabaseLibraryUnavailableException("E2066-25: database library (LIBDB.DLL) was not found.", null)));
          }
        }
        else
        {
          ReportUnhandledEvent(e);
        }
      }
      catch (Exception ex)
      {
        // Errors from StartConnect reach Failed through the queued ErrorEvent rather than through
        // a direct state change.
        QueueEvent(new ErrorEvent(ex));
      }
    }

    #endregion

    #region OPEN, CLOSE AND SCHEMA PROCESSING

    // PRIVATE

    void ProcessOpen(OpenEvent e)
    {
      Exception ex = null;
      bool pending = false;
      try
      {
        // The checks below then see the new state, so an open from Closed takes the same path as
        // an open made during a transition.
        if (State is Closed)
        {
          SetState(new Installing());
        }

        if (State is ITransitioning)
        {
          // Enqueue's result decides whether the event stays pending; when it is false, the
          // finally block completes it now.
          pending = _transitionwaiters.Enqueue(e);
        }
        else if (State is Opened)
        {
          // Already opened.
        }
        else if (State is Failed failed)
        {
          // An open in Failed does not retry; the caller gets the stored failure.
          ex = failed.Error;
        }
        else
        {
          throw new EngineException(DB_STATUS.E_STATEMENT_ALREADY, $"E2124-09: cannot open in state [{State}].");
        }
      }
      catch (BadImageFormatException bf)
      {
        // The bad image exception is logged with the process bitness and then returned to the
        // caller as the error.
        ex = HandleBadImage(bf);
      }
      catch (Exception e2)
      {
        ex = e2;
      }
      finally
      {
        if (pending == false)
        {
          // Every open that is not parked is completed once here, with a null error when already
          // open or queued.
          e.Complete(ex);
        }
      }
    }

    // PRIVATE

    void ProcessConnectComplete(ConnectCompleteEvent e)
    {
      if (State is Connecting)
      {
        SetState(new SchemaInitialization());
      }
      else ReportUnhandledEvent(e);
    }

    // PRIVATE

    void ProcessClose(CloseEvent e)
    {
      Exception errorex = null;
      bool pending = false;
      try
      {
        if (State is ITransitioning)
        {
          pending = _transitionwaiters.Enqueue(e);
        }
        else if (State is Opened)
        {
          // True means the close finished at once and the engine goes straight to Closed;
          // otherwise it waits in ClosingUnMount with the close event parked until that transition
          // completes.
          if (BeginClose() == true)
          {
            SetState(new Closed());
          }
          else
          {
            SetState(new ClosingUnMount());
            pending = _transitionwaiters.Enqueue(e);
          }
        }
        else if (State is Closed)
        {
          // Already closed.
        }
        else
        {
          // Only a warning is given, so the caller's close completes without an error.
          Warning(true, $"W4633-15: close was not handled in state [{State}].");
        }
      }
      catch (Exception ex)
      {
        errorex = ex;
      }
      finally
      {
        if (pending == false)
        {
          e.Complete(errorex);
        }
      }
    }
    // PRIVATE

    Exception HandleBadImage(BadImageFormatException ex)
    {
      Warning($"W2784-06: SQL2DB library VDB bad image format ({(Environment.Is64BitProcess ? "64" : "32")}).", ex);
      return ex;
    }

    // Enqueues a waiter for the pending transition.
    //
    E EnqueueTransitionWaiter<E>(E e) where E : WaitableEvent
    {
      // Enqueue waiter for pending transition.
      _transitionwaiters.Enqueue(e);
      return default(E);
    }
    #endregion
  }
}
