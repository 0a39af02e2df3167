/*
 * Wraps an event-driven state machine that starts in Initial and exposes queueing, handler
 * registration and state changes to derived resolvers. Any change that leaves the machine in
 * Connect queues a ConnectEvent. Its handler calls OnConnect and, when that returns true, moves to
 * Available. The nested Machine reports each state change back to the owning resolver through
 * OnStateChanged.
 */
using System;

using Common;
using Communication.Interfaces.DNS.Query;

namespace Communication.Client.DNS.Implementation.Resolver;

public abstract class DnsResolver01State : DnsResolver00
{
    private readonly Machine _machine;

    /// <summary>
    /// Returns the same event so that callers can queue an event and wait on it in one expression.
    /// </summary>
    protected T QueueEvent<T>(T e)
    {
        _machine.QueueEvent(e!);
        return e;
    }

    protected void AddHandler<T>(Action<T> a)
    {
        _machine.AddHandler<T>(a);
    }

    protected StateBase State => _machine.State;

    protected void SetState(StateBase snew)
    {
        _machine.SetState(snew);
    }
            
    public DnsResolver01State()
    {
        _machine = new Machine(this);

        AddHandler<ConnectEvent>(ProcessConnect);
    }

    /// <summary>
    /// Hook for derived classes.
    /// </summary>
    protected virtual void OnStateChanged(StateBase sold, StateBase snew)
    {
        // Checks the machine's current state after the change, so only transitions that end in
        // Connect trigger a connect attempt.
        if (State is Connect)
        {
            this.QueueEvent(new ConnectEvent());
        }
    }

    private void ProcessConnect(ConnectEvent e)
    {
        if (State is Connect)
        {
            // When OnConnect returns false the machine stays in Connect, and a derived class can
            // retry or set another state.
            if (OnConnect())
            {
                SetState(new Available());
            }
        }
    }

    class Machine : EventStateMachine<object, StateBase>
    {
        private readonly DnsResolver01State _parent;

        public Machine(DnsResolver01State parent)
            : base(new Initial())
        {
            _parent = parent;
        }

        protected override void OnAfterEventProcess(object e)
        {
            base.OnAfterEventProcess(e);

            if (_parent.ShowEvents)
            {
                Log.Debug("[{0,-30}] state [{1,-40}] ----- [{2}]", _parent, State, e);
            }
        }

        protected override void OnAfterStateChange(StateBase sold, StateBase snew)
        {
            base.OnAfterStateChange(sold, snew);

            if (_parent.ShowEvents || _parent.ShowState)
            {
                Log.Information("[{0,-30}] state [{1,-40}] ====> [{2}]", _parent, sold, snew);
            }

            // Runs after logging, so the resolver sees the change only once the machine already
            // reports the new state.
            _parent.OnStateChanged(sold, snew);
        }
    }
}
