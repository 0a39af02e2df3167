/*
 * Puts the resolver on an event-driven state machine that starts in Initial, where subclasses
 * register handlers and queue events. Every state change is logged when ShowEvents or ShowState is
 * set and is then passed to the overridable OnStateChanged. The only transition handled here moves
 * Applying to Ready on ApplyCompleteEvent; in any other state that event is ignored.
 */
using System;

namespace Common.Implementation.TypeResolver
{
    internal abstract class TypeResolver01State : TypeResolver00Abstract
    {
        private class Machine : EventStateMachine<object, ResolverState>
        {
            private readonly TypeResolver01State _parent;

            public Machine(TypeResolver01State parent)
                : base(new Initial())
            {
                this._parent = parent;
            }

            protected override void OnAfterStateChange(ResolverState sold, ResolverState snew)
            {
                base.OnAfterStateChange(sold, snew);
                
                if ((_parent.ShowEvents || _parent.ShowState))
                {
                    Log.Highlight("[{0,-30}] state [{1,-40}] ====> [{2}]", _parent, sold, snew);
                }

                _parent.OnStateChanged(sold, snew);
            }
            protected override void OnAfterEventProcess(object e)
            {
                base.OnAfterEventProcess(e);
                if (_parent.ShowEvents) Log.Debug("[{0,-30}] state [{1,-40}] ----- [{2}]", _parent, this.State, e);
            }
        }

        private readonly Machine _machine;

        /// <summary>
        /// Returns the event it was given, so a caller can queue a waitable event and keep hold of
        /// it in one expression.
        /// </summary>
        protected E QueueEvent<E>(E e) { _machine.QueueEvent(e); return e; }

        protected void AddHandler<E>(Action<E> action) { _machine.AddHandler<E>(action); }

        protected override ResolverState State => _machine.State;

        protected void SetState(ResolverState snew) { _machine.SetState(snew); }


        public TypeResolver01State()
        {
            // The machine must exist before AddHandler, which forwards to it; subclass
            // constructors run after this one and add their handlers to the same machine.
            this._machine = new Machine(this);

            this.AddHandler<ApplyCompleteEvent>(ProcessApplyComplete);
        }

        

        protected virtual void OnStateChanged(ResolverState sold, ResolverState snew) { }

        private void ProcessApplyComplete(ApplyCompleteEvent e)
        {
            if (this.State is Applying)
            {
                this.SetState(new Ready());
            }
        }
    }
}
