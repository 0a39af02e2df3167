/*
 * Runs a namespace's lifecycle as an event-driven state machine that starts in Initial, while
 * subclasses register their own event handlers and states through the protected wrappers. Shutdown
 * and close requests both lead into the same closing path: a switch to Closing, then a queued
 * unload check that moves to Final once OnCanUnload agrees. Each state change is logged on request
 * and forwarded to OnStateChanged, which calls the OnClose and OnFinal hooks.
 */
using DORLERIA.Changes;
using DORLERIA.Exceptions;
using DORLERIA.Streams;
using Common;
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Diagnostics;
using DORLERIA.Interfaces;

namespace DORLERIA.Namespaces.Implementation;

public abstract class Namespace01State : Namespace00Abstract
{
    /// <summary>
    /// Wraps the generic state machine so every processed event and state change can be traced and
    /// state changes reach the owning namespace.
    /// </summary>
    private class Machine : EventStateMachine<object, StateBase>
    {
        private readonly Namespace01State _parent;

        public Machine(Namespace01State parent)
            : base(new Initial())
        {
            _parent = parent;
        }

        protected override void OnAfterEventProcess(object e)
        {
            base.OnAfterEventProcess(e);
            if (_parent.ShowEvents)
            {
                Log.Debug("[{0,-30}] event [{1,-40}] ----- [{2}]", _parent, State, e);
            }
        }

        protected override void OnAfterStateChange(StateBase sold, StateBase snew)
        {
            base.OnAfterStateChange(sold, snew);
            if (_parent.ShowEvents || _parent.ShowState)
            {
                Log.Highlight("[{0,-30}] state [{1,-40}] ====> [{2}]", _parent, sold, snew);
            }
            // Forwarding happens after logging, so the trace shows the transition before any
            // OnClose or OnFinal side effects.
            _parent.OnStateChanged(sold, snew);
        }
    }

    private readonly Machine _machine;

    protected void AddHandler<T>(Action<T> a) => _machine.AddHandler(a);

    /// <summary>
    /// Returns the same event so callers can chain on it, as Transfer does with WaitAndValidate.
    /// </summary>
    protected T QueueEvent<T>(T e)
    {
        _machine.QueueEvent(e);
        return e;
    }

    protected StateBase State => _machine.State;

    protected void SetState(StateBase snew) => _machine.SetState(snew);

    protected Namespace01State()
    {
        _machine = new Machine(this);

        AddHandler<ShutdownEvent>(ProcessShutdown);
        AddHandler<CloseEvent>(ProcessClose);
        AddHandler<ValidateUnloadEvent>(ProcessValidateUnload);
        AddHandler<ErrorEvent>(ProcessError);
    }

    protected virtual void OnStateChanged(StateBase sold, StateBase snew)
    {
        if (snew is Closing)
        {
            OnClose();
        }
        if (snew is Final)
        {
            OnFinal();
        }
    }

    private void InitiateClosing()
    {
        try
        {
            // Closing starts only from an opening or ready state, so a repeated close or shutdown
            // while Closing or Final does nothing.
            if (State is OpeningState || State is Ready)
            {
                SetState(new Closing());
                // The unload check is queued, not called, so it runs as a separate event after the
                // Closing transition is handled.
                QueueEvent(new ValidateUnloadEvent());
            }
        }
        catch (Exception ex)
        {
            Warning($"W2169-01: namespace [{this}] error during [ProcessClose]:\n{ex.ToSummaryString()}");
        }
    }

    protected override void ProcessShutdown(ShutdownEvent e)
    {
        InitiateClosing();
    }

    protected override void ProcessClose(CloseEvent e)
    {
        InitiateClosing();
    }

    private void ProcessValidateUnload(ValidateUnloadEvent e)
    {
        if (State is Closing)
        {
            var reasons = new List<string>();
            // When OnCanUnload returns false the namespace stays in Closing, and the collected
            // reasons are dropped.
            if (OnCanUnload(reasons))
            {
                SetState(new Final());
            }
        }
        else
        {
            // In these states a stray unload check is ignored silently, and any other state gets a
            // warning.
            if (!(State is Initial)
                && !(State is Loading)
                && !(State is Ready)
                && !(State is Final))
            {
                ReportUnhandledEvent(e);
            }
        }
    }

    private void ProcessError(ErrorEvent e)
    {
        Warning($"W2562-19: namespace [{this}] error in state [{State}]:\n{e.Error.ToSummaryString()}");
    }

    protected void ReportUnhandledEvent(object e)
    {
        Log.Warning("[{0}] unhandled event [{1}] in state [{2}].", this, e, State);
    }

    protected void ValidateEventProcessing(bool inprocessing)
    {
        // Passing false demands a call from outside event processing, as in transfer task bodies,
        // and it throws if the machine is processing.
        if (_machine.IsProcessing != inprocessing)
        {
            throw new InvalidOperationException($"E2135-09: must not be invoked {(inprocessing ? "outside" : "inside")} of event processing.");
        }
    }
}
