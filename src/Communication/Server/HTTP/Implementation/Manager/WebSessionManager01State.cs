/*
 * Runs every manager event through one EventStateMachine, registering the four abstract Process
 * methods as its handlers in the constructor so derived layers only implement them. The machine
 * starts in Initial; after each event and each state change it logs when event or state tracing is
 * on, and on a state change it calls OnStateChanged for derived layers.
 */
using Common;

namespace Communication.Server.HTTP.Implementation.Manager;

public abstract class WebSessionManager01State: WebSessionManager00Abstract
{
    private class Machine: EventStateMachine<object, StateBase>
    {
        private readonly WebSessionManager01State _parent;

        public Machine (WebSessionManager01State parent)
            :base(new Initial())
        {
            _parent = parent;
        }

        protected override void OnAfterEventProcess (object e)
        {
            base.OnAfterEventProcess(e);
            if (_parent.ShowEvents)
                Log.Debug("[{0,-30}] state [{1,-40}] ----- [{2}]", _parent, State, e);
        }

        protected override void OnAfterStateChange (StateBase sold, StateBase snew)
        {
            base.OnAfterStateChange(sold, snew);

            if (_parent.ShowEvents || _parent.ShowState)
                Log.Debug("[{0,-30}] state [{1,-40}] ====> [{2}]", _parent, sold, snew);

            _parent.OnStateChanged(sold, snew);
        }
    }

    private readonly Machine _machine;

    protected virtual void OnStateChanged (StateBase sold, StateBase snew) { }

    /// <summary>
    /// Returns the same event object so the caller keeps a reference to wait on or to read Result
    /// from.
    /// </summary>
    protected T QueueEvent<T> (T e)
    {
        _machine.QueueEvent(e);
        return e;
    }

    protected void AddHandler<T> (Action<T> a)
    {
        _machine.AddHandler(a);
    }

    protected StateBase State { get { return _machine.State; } }

    protected void SetState (StateBase snew)
    {
        _machine.SetState(snew);
    }

    protected WebSessionManager01State()
    {
        _machine = new Machine(this);
        AddHandler<LookupEvent>(ProcessLookup);
        AddHandler<SessionAddEvent>(ProcessSessionAdd);
        AddHandler<SessionExpiredEvent>(ProcessSessionExpired);
        AddHandler<SessionRemoveEvent>(ProcessSessionRemove);
    }

    /// <summary>
    /// Guard for code that must run inside (inside=true) or outside (inside=false) the machine's
    /// event processing; a mismatch throws.
    /// </summary>
    protected void ValidateEventProcessing (bool inside)
    {
        if(_machine.IsProcessing != inside)
            throw new InvalidOperationException("[" + this + "] must" + (inside ? "" : " not") + " be in event-processing.");
    }
}
