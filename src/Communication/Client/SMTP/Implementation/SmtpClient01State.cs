using System;
using System.Collections.Generic;
using System.Linq;

using Common;

namespace Communication.Client.SMTP.Implementation
{
    /// <summary>
    /// Introduction a state machine object-model elucidating the SMTP client-interaction processes.
    ///
    /// Most methods are protected and are implemented on subordinate sub-classes that
    /// implement areas of concern such as:
    ///     - connection
    ///     - SMTP commands
    ///     - message transfer
    ///
    /// From the users perspective the state tracks the current aspect on the set of interactions
    /// (conversation) such as: connecting, transmitting a message, sending QUIT, connection closed,
    /// and so forth.
    /// </summary>
    public abstract class SmtpClient01State : SmtpClient00Abstract
    {
        #region lifetime*

        /// <summary>
        /// Every handler is registered on the single machine, so state changes and error handling
        /// all run on its processing path, one event at a time.
        /// </summary>
        protected SmtpClient01State()
            {
            _machine = new Machine(this);

            // Errors, peer closes and close requests are handled here for all layers, so derived
            // classes only react to the state changes these cause.
            AddHandler((ErrorEvent e)           => { ProcessError(e); });
            AddHandler((ConnectionClosedEvent e)=> { ProcessConnectionClosed(e); });
            AddHandler((CloseEvent e)           => { ProcessClose(e); });
            }
        #endregion
        #region properties*

        protected StateBase State           => _machine.State;              // spans all subordinate classes
        #endregion
        #region methods-backup*
        // Protected methods used to trigger events and respond to events.
        // Derived classes should only use the Add/Set/Trigger methods.

        protected void     SetState(StateBase snew)          => _machine.SetState(snew);
        protected void     AddHandler<T>(Action<T> a)        => _machine.AddHandler(a);

        /// <summary>
        /// Returns the event it was given so a caller can wait on it, as Dispose does with a close
        /// request.
        /// </summary>
        protected T QueueEvent<T>(T e)
            {
            _machine.QueueEvent(e);
            return e;
            }

        public    override IEnumerable<Exception> Errors     => _errors;    // permit user to see exceptions that were trapped

        /// <summary>
        /// Errors are queued rather than handled inline, so the move to Failed happens in event
        /// order and not in the middle of the current handler.
        /// </summary>
        protected void TriggerError(Exception error)
            {
            QueueEvent(new ErrorEvent(error));
            }

        protected void TriggerError(string message)
            {
            QueueEvent(new ErrorEvent(new SmtpClientException(message,null))) ;
            }

        protected void ReportUnhandledEvent(object e)
            {
            Log.Warning("[{0,-30}] unhandled event [{1}] state [{2}].",this,e,State);
            }
        #endregion
        #region private-classes

        /// <summary>Generic state machine which forwards back to the SMTP client, subclassed code.</summary>

        class Machine : EventStateMachine<object, StateBase>
            {
            readonly SmtpClient01State _parent;

            public Machine(SmtpClient01State parent)
                : base(new Initial())
                {
                _parent = parent;
                }

            /// <summary>Show at whatever level the details that to be shown.</summary>

            protected override void OnAfterStateChange(StateBase sold,StateBase snew)
                {
                base.OnAfterStateChange(sold,snew);

                if (_parent.ShowEvents || _parent.ShowState)
                    Log.Pimp("[{0,-30}] state [{1,-40}] ====> [{2}].",_parent,sold,snew);

                _parent.OnStateChanged(sold,snew);
                }

            protected override void OnBeforeEventProcess(object e)
                {
                base.OnBeforeEventProcess(e);
                }

            protected override void OnAfterEventProcess(object e)
                {
                base.OnAfterEventProcess(e);

                if (_parent.ShowEvents)
                    Log.Debug("[{0,-30}] state [{1,-40}] ----- [{2}].",_parent,State,e);
                }
            }
        #endregion
        #region event-handlers*

        /// <summary>Close request.</summary>

        void ProcessClose(CloseEvent e)
            {
            // Once Final, the close waiters have already been drained, so a late close request
            // completes at once instead of waiting forever.
            if (State is Final)                         // already final have to abort/silent (ignore)
                {
                e.Complete();
                }

            else if (State is Closing)                  // already closing  + add to waiter queue
                {
                // A second close while closing only joins the queue; all waiters complete together
                // when Final is reached.
                _closewaiters.Enqueue(e);
                }

            else                                        // other conditions :) + add to waiter queue
                {
                _closewaiters.Enqueue(e);
                SetState(new Closing());
                }
            }

        /// <summary>Error condition notification.</summary>

        protected virtual void ProcessError(ErrorEvent e)
            {
            // In Final the error is only logged; it is not added to Errors and the state does not
            // change.
            if (State is Final)
                Warning($"E2213-55: SMTP client error [{e.Error?.GetType()?.Name}] ignored:",e.Error);

            else
                {
                // A second error while Failed or Closing ends the machine in Final, so a failure
                // during shutdown cannot loop back into Failed.
                if (State is Failed || State is Closing)
                    {
                    Status ($"E2251-17: SMTP client error [{e.Error?.GetType()?.Name}] in state [{State}]:",e.Error);
                    SetState(new Final());
                    }

                else
                    {
                    // Only the first error from a working state is kept in Errors, which the
                    // connect failure then reports.
                    Warning($"E2209-03: SMTP client [{this}] error [{e.Error?.GetType()?.Name}] in state [{State}]:",e.Error);
                    _errors.Add(e.Error);
                    SetState(new Failed(e.Error));
                    }
                }
            }

        /// <summary>State-change notification.</summary>

        protected virtual void OnStateChanged(StateBase sold,StateBase snew)
            {
            // Close waiters are released only on reaching Final, never on Failed, so a close
            // issued during a failure waits for the shutdown to finish.
            if (snew is Final)
                {
                while(_closewaiters.Any())
                    _closewaiters.Dequeue().Complete();
                }
            }
        #endregion
        #region fields

        readonly Machine            _machine    = null;
        readonly List<Exception>    _errors     = new List<Exception>();        // internal error occurence associated with a error-events
        readonly Queue<WaitableEvent> _closewaiters = new Queue<WaitableEvent>();   // there may be multiple close requestors
        #endregion
        #region statics

        /// <summary>Verify that the code is not re-entrant for the event-processing.</summary>

        protected void ValidateEventProcessing(bool inside)
            {
            // Throws when the caller's position relative to event processing is not what it
            // expects, so buffer and state changes stay on the machine's path.
            if (_machine.IsProcessing != inside)
                {
                throw new InvalidOperationException($"E3094-02: [{this}] must{(inside?"":" not")} be in event-processing.");
                }
            }
        #endregion
        #region IDisposable
        protected override void Dispose(bool disposing)
            {
            // Blocks until the close completes, which needs Final; if Final is never reached, this
            // wait never returns.
            QueueEvent(new CloseEvent()).Wait();         // async request to close connection
            }
        #endregion
        }
    }
