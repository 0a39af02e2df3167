using Common;
using Communication.Client.POP3.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Communication.Client.POP3.Implementation
{
   // data and methods internal to the client implementation
   public abstract class Pop3Client01State : Pop3Client00Abstract
   {
      private readonly Machine
            _machine;

      private readonly List<Exception>
            _errors;

      // STATE MACHINE

      protected StateBase
               State => _machine.State;

      /// <summary>
      /// The state object is replaced even when it is of the same type, and the change notification
      /// still fires.
      /// </summary>
      protected override void // unconditional set new state -- may be same as old
            SetState(StateBase snew) => _machine.SetState(snew);

      // EVENT QUEUE

      protected T
            QueueEvent<T>(T e)
      { // return e to allow caller to wait when required
         _machine.QueueEvent(e);
         return e;
      }

      protected void // see one of EventStateMachine.AddHandler() variants
            AddHandler<T>(Action<T> a) => _machine.AddHandler(a);

      // INTERFACE: Pop3ClientBase Members

      public override IEnumerable<Exception>
            Errors => _errors;

      // CONSTRUCTOR

      protected Pop3Client01State()
      {
         _errors = new List<Exception>();
         _machine = new Machine(this);

         AddHandler<ReceiveEvent>(ProcessReceive);
         AddHandler<SendEvent>(ProcessSend);

         AddHandler<ErrorEvent>(ProcessError);
      }

      // ABSTRACT IMPLEMENTATIONS

      protected override void // manage errors in state processing
            ProcessError(ErrorEvent e)
      {
         Log.Error("[{0,-30}] error:\n{1}", this, e.Error.ToSummaryString());
         _errors.Add(e.Error);

         // Once in Final or Failed, a further error is only logged, so a repeated error cannot
         // cause a loop of state changes.
         if (State is Final || State is Failed)
         { // WARNING: potential event loop -- don't allow that to happen -- report
            ReportUnhandledEvent(e);
         }
         else
         { // put us into the error state from which we cannot escape
            SetState(new Failed(e.Error));
         }
      }

      protected class CloseEvent : Pop3ClientWaitableEvent { }

      protected void
            ReportUnhandledEvent(Object e) => Log.Warning("[{0}] unhandled event [{1}] state [{2}].", this, e, State);

      /// <summary>
      /// Throws when the current processing context does not match the one the caller expects,
      /// which catches handlers called from outside the event machine and the reverse.
      /// </summary>
      protected void // MUST be called on entry to all overrides -- validate in/outside of processing
            ValidateEventProcessing(Boolean inside)
      {
         if (_machine.IsProcessing != inside)
         {
            throw new InvalidOperationException("[" + this?.ToString() + "] must" + (inside ? "" : " not") + " be in event-processing.");
         }
      }

      protected virtual void // may be overridden in all implementations
            Cleanup() { }

      protected virtual void
            OnStateChanged(StateBase sold, StateBase snew) { }

      // EMBEDDED TYPES

      private class Machine : EventStateMachine<Object, StateBase>
      { // embed an event driven state machine inside packet pipeline

         private readonly Pop3Client01State
               _parent;

         /// <summary>
         /// The machine always starts in Initial, which is the only state from which Connect is
         /// accepted.
         /// </summary>
         public Machine(Pop3Client01State parent) : base(new Initial())
         {
            _parent = parent;
         }

         protected override void
               OnAfterStateChange(StateBase sold, StateBase snew)
         {
            base.OnAfterStateChange(sold, snew);

            if (_parent.ShowEvents || _parent.ShowState)
            {
               Log.Pimp("[{0,-30}] state [{1,-40}] ====> [{2}].", _parent, sold, snew);
            }

            // Runs after every state change, including a change to a state of the same type, so
            // overrides must tolerate being called again.
            _parent.OnStateChanged(sold, snew);
         }

         protected override void
               OnBeforeEventProcess(Object e)
         {
            base.OnBeforeEventProcess(e);
         }

         protected override void
               OnAfterEventProcess(Object e)
         {
            base.OnAfterEventProcess(e);

            if (_parent.ShowEvents)
            {
               Log.Debug("[{0,-30}] state [{1,-40}] ----- [{2}].", _parent, State, e);
            }
         }
      }
   }
}
