/*
 * Top state machine of a synchronizer. Every event goes through a Machine that dispatches it to
 * the handlers registered in the constructor. After each transition the machine calls
 * OnStateChanged, which runs the entry hook for Loading, Running or Final. The lifecycle is
 * Initial, then Loading on StartEvent, Running on the first PullCompletedEvent, Stopping on
 * StopEvent, and Final on a DisposeEvent received in Stopping. Store notifications become
 * PullInitiateEvent, and PushFilter trims outbound change sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORLERIA.Changes;
using DORLERIA.Extensions;
using DORLERIA.Namespaces;
using Common;

namespace DORLERIA.Synchronizers
{
    // ================================================================≠≠≠
    // [STATE MACHINE] Top state machine.
    // ================================================================≡≡≡

    public abstract class Synchronizer01State : Synchronizer00Abstract, IDisposable
    {
        /// <summary>
        /// Created in the constructor before any handler is registered; every event and state
        /// change of this synchronizer passes through it.
        /// </summary>
        private readonly Machine _machine;

        private readonly object _lockobj = new object();
        /// <summary>
        /// Change-set ids that PushFilter treats as already sent; read under _lockobj.
        /// </summary>
        private readonly HashSet<string> _csids = new HashSet<string>();

        protected void AddHandler<E>(Action<E> a)
        {
            _machine.AddHandler<E>(a);
        }

        /// <summary>
        /// Returns the same event, so a caller can queue an event and keep a reference to it in one
        /// expression.
        /// </summary>
        protected T QueueEvent<T>(T e)
        {
            _machine.QueueEvent(e);
            return e;
        }

        protected SynchronizerState State => _machine.State;

        private void SetState(SynchronizerState newstate)
        {
            _machine.SetState(newstate);
        }

        /// <summary>
        /// Filter that determines what changes from the namespace where 
        /// we are attached to can be sent to this synchronizer.
        /// </summary>
        public ChangeFilter Filter { get; set; }

        /// <summary>
        /// True only in Running; Initial, Loading, Stopping and Final all count as not loaded, and
        /// SynchronizerCollection waits on this flag.
        /// </summary>
        public override bool IsLoaded => State as Running != null;

        /// <summary>
        /// Type name plus hash code, for example "MySync#1234"; SynchronizerCollection uses it as
        /// its dictionary key.
        /// </summary>
        public override string Name => GetType().Name + "#" + GetHashCode();

        /// <summary>
        /// Outbound (push) filtering.
        /// </summary>
        protected virtual ChangeSet PushFilter(ChangeSet cset)
        {
            // if self changes, suppress it
            if (cset.Source == Store)
            {
                // Null means nothing is sent: a change that came from this synchronizer's own
                // store would otherwise be echoed back.
                return null;
            }

            // if no id we just create one
            if (cset.ID == null)
            {
                Warning("W2106-08: assigning a random changeset identifier.");

                // The id is needed for the duplicate check below.
                cset = cset.WithRandomID();
            }

            // if we have already send this change, suppress it
            lock (_lockobj)
            {
                if (_csids.Contains(cset.ID))
                {
                    return null;
                }
            }

            if (Path.Length > 0)
            {
                // With an empty Path the whole change set passes; otherwise only the part under
                // Path is kept.
                cset = cset.FilterPath(Path);
            }

            return cset;
        }

        public Synchronizer01State()
        {
            // The machine starts in Initial; subclass constructors such as Synchronizer02Store
            // register further handlers after these.
            _machine = new Machine(this);

            // respond to relevant events
            AddHandler<StartEvent>(ProcessStart);
            AddHandler<ErrorEvent>(ProcessError);
            AddHandler<PullInitiateEvent>(ProcessPullInitiate);
            AddHandler<PullCompletedEvent>(ProcessPullCompleted);
            AddHandler<StopEvent>(ProcessStop);
            AddHandler<DisposeEvent>(ProcessDispose);
        }

        public override void Start()
        {
            // Start only queues an event; the move to Loading happens when the machine processes
            // it.
            QueueEvent(new StartEvent());
        }

        public override void Stop()
        {
            QueueEvent(new StopEvent());
        }

        protected virtual void OnStateChanged(SynchronizerState sold, SynchronizerState snew)
        {
            // Stopping has no case because ProcessStop calls OnEnterStopping itself.
            switch (snew)
            {
                case Loading x:
                    OnEnterLoading();
                    break;

                case Running x:
                    OnLoaded();
                    break;

                case Final x:
                    OnEnterFinal();
                    break;
            }
        }

        // === [ EVENT PROCESSSING ] ===========================================

        private void ProcessStart(StartEvent e)
        {
            if (State is Initial)
            {
                // Only the first StartEvent counts; a repeat in any other state is just logged as
                // unhandled.
                SetState(new Loading());
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        private void ProcessPullCompleted(PullCompletedEvent e)
        {
            // Runs in every state, so the pull state machine advances even when the top state
            // ignores the event.
            OnPullCompleted();

            if (State is Loading)
            {
                // The first completed pull finishes loading, and the Running transition fires
                // OnLoaded.
                SetState(new Running());
            }
            else if (!(State is Running) && !(State is Final))
            {
                // Later pulls in Running, and stray ones in Final, are expected; in Initial or
                // Stopping the event is logged as unhandled.
                ReportUnhandledEvent(e);
            }
        }

        private void ProcessError(ErrorEvent e)
        {
            // Errors are only logged; the state is left as it is.
            Common.Log.CreateError()
                .WithHeader("E2446-21: DORLERIA synchronizer [{0}] error [{1}] in state [{2}]:",
                    this,
                    e.Error?.GetType()?.Name,
                    State)
                .WithExceptionData(e.Error)
                .Submit();
        }

        private void ProcessStop(StopEvent e)
        {
            // request impersonated stop
            if (State is Running)
            {
                SetState(new Stopping());
                // Called after the transition so that hooks see State as Stopping;
                // Synchronizer02Store uses it to queue the final flush.
                OnEnterStopping();
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        private void ProcessDispose(DisposeEvent e)
        {
            if (State is Running)
            {
                // From Running, dispose first becomes a stop; Synchronizer02Store then flushes and
                // queues a new DisposeEvent, which arrives in Stopping and reaches Final.
                QueueEvent(new StopEvent());
            }
            else if (State is Stopping)
            {
                SetState(new Final());
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        /// <summary>
        /// Unregisters from the store before telling the collection host, so no pull is queued
        /// after termination is reported.
        /// </summary>
        protected override void OnEnterFinal()
        {
            base.OnEnterFinal();

            UnRegisterNamespaceEvents();

            Collection.Host.QueueEvent(new SynchronizerTerminatedEvent(this));
        }

        protected virtual void OnLoaded()
        {
            // With an empty Path the trace ends at the store; otherwise it adds " to" and the
            // quoted path.
            Trace("loaded {0} initial changes from [{1}]{2}.", 
                PullCounter, 
                Store, 
                Path.Length == 0 ? string.Empty : (" to " + (Path.ToPath().Quote(QuoteFormat.SingleQuoteEscapeDuplicate))));

            TriggerLoaded();
        }

        protected void ReportUnhandledEvent(object e)
        {
            Common.Log.Warning("[{0,-30}] state [{1}] event [{2}] unhandled.", this, State, e);
        }

        protected void ValidateInEventProcessing()
        {
            // Guards methods that touch state owned by the event loop, such as the aggregate
            // change set.
            if (!_machine.IsProcessing)
            {
                throw new InvalidOperationException("E2135-11: Method must not be invoked outside of event processing.");
            }
        }

        protected void ValidateNotInEventProcessing()
        {
            // Guards work run on the pull task, which must not run inside event processing.
            if (_machine.IsProcessing)
            {
                throw new InvalidOperationException("E2135-12: method must be invoked outside of event processing.");
            }
        }

        // === [ EVENT QUEUING METHODS ] =======================================

        /// <summary>
        /// Check a task for completion and raise error event if error is found.
        /// </summary>
        private void HandleTaskError(Task t, Func<Exception, SynchronizerEvent> p)
        {
            // A faulted task's exception is turned into an event by p and queued, so the error is
            // handled on the event loop.
            if (t.Exception != null)
            {
                QueueEvent(p(t.Exception));
            }
        }

        // === [ NOTIFY NAMESPACE OF EVENTS ] ==================================

        protected void RegisterNamespaceEvents()
        {
            // The namespace cast is used only for this warning; the only handler actually bound is
            // the store's Notify.
            var nsevents = IO as INamespaceEvents;
            if (nsevents == null)
            {
                Common.Log.Warning("[{0}] event source [{1}] does not support events.", this, IO);
            }

            if (Store != null)
            {
                Store.Notify += S_Notify;
            }
            else
            {
                Warning("W2351-03: store notification handler was not bound.");
            }
        }

        private void UnRegisterNamespaceEvents()
        {
            var nsevents = IO as INamespaceEvents;

            if (Store != null)
            {
                Store.Notify -= S_Notify;
            }
        }

        // --------------------------------------------------------------
        // Source change notification from store.
        // --------------------------------------------------------------

        private void S_Notify(object sender, EventArgs e)
        {
            // Each store notification requests a pull; Synchronizer02Pull collapses repeats while
            // a pull runs.
            QueueEvent(new PullInitiateEvent());
        }

        // --------------------------------------------------------------
        // Internal notification on change-set installed.
        // --------------------------------------------------------------

        private void N_Completed(object sender, NamespaceEventArgs e)
        {
            // Forwards a change set that the namespace has installed to Push.
            Push(e.ChangeSet);
        }

        // === [ IDisposable ]==================================================

        protected override void Dispose(bool disposing)
        {
            // Disposal goes through the machine as a DisposeEvent for both values of disposing, so
            // it completes only when that event is processed.
            QueueEvent(new DisposeEvent());
        }

        // === [ IQueryableService ] ===========================================

        public override object GetService(Type stype)
        {
            // Returns this synchronizer when it fits the requested type, then its store, and
            // otherwise null.
            if (stype.IsAssignableFrom(GetType()))
            {
                return this;
            }

            if (stype.IsAssignableFrom(Store.GetType()))
            {
                return Store;
            }

            return null;
        }
        #region Subclasses

        /// <summary>
        /// Connects the generic event state machine back to the synchronizer for logging and
        /// state-change hooks.
        /// </summary>
        private class Machine : Common.EventStateMachine<object, SynchronizerState>
        {
            private readonly Synchronizer01State _parent;

            public Machine(Synchronizer01State parent)
                : base(new Initial())
            {
                _parent = parent;
            }

            protected override void OnAfterStateChange(SynchronizerState sold, SynchronizerState snew)
            {
                base.OnAfterStateChange(sold, snew);

                if (_parent.ShowEvents || _parent.ShowState)
                {
                    Common.Log.Debug("[{0,-30}] state [{1,-40}] ====> [{2}]", _parent, sold, snew);
                }

                // Runs after every transition, so entry hooks see the new state already set.
                _parent.OnStateChanged(sold, snew);
            }

            protected override void OnAfterEventProcess(object e)
            {
                base.OnAfterEventProcess(e);

                if (_parent.ShowEvents)
                {
                    // The logged state includes the pull state, for example "Running:Working".
                    Common.Log.Debug("[{0,-30}] state [{1,-40}] ----- [{2}]", _parent, State?.ToString() + ":" + _parent.SPull.ToString(), e);
                }
            }
        }
        #endregion
    }
}
