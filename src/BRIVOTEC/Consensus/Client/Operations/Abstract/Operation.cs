/*
 * Base state machine and message plumbing shared by client protocol operations. SetState calls
 * ExitState, swaps State and calls EnterState. Leaving Initial starts a performance event,
 * reaching a Complete state raises Completed, and Final, set by Dispose, closes the event and
 * tells the context the operation is done. Transact holds the sync lock for the whole call, runs
 * OnTransactBefore, then passes each message to OnTransact and turns any exception into a Failed
 * state. Derived classes override these hooks and call Send to emit messages through the context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Common;
using Common.Diagnostics;
using Common.Statistics;

using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Consensus.Client.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Exceptions;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Exceptions;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Security;
using BRIVOTEC.Storage.Serialization;
using DRATAVEL.Data;

namespace BRIVOTEC.Consensus.Client.Operations.Abstract
    {
    partial class Operation
        {
        /// <summary>
        /// States are types tested with "is", so subclassing matters: Succeeded and Failed both
        /// count as Complete. ToString gives the type name for traces.
        /// </summary>
        protected abstract class StateBase
            {
            public override string ToString()
                {
                return GetType().Name;
                }
            }

        protected abstract class Complete : StateBase
            {
            }

        protected class Initial : StateBase
            {
            }

        protected class Succeeded : Complete
            {
            }

        /// <summary>
        /// Holds the cause; a plain message is wrapped in an ApplicationException.
        /// </summary>
        protected class Failed : Complete
            {
            public Exception Error { get; }

            public Failed(string message)
                {
                this.Error = new ApplicationException(message);
                }

            public Failed(Exception error)
                {
                this.Error = error;
                }
            }

        protected class Final : StateBase
            {
            }

        /// <summary>
        /// Scope of one locked call; disposing it calls CallExit, which releases the lock. Messages
        /// collected here are returned from Transact, and for a non-transact call they are sent
        /// once the lock is released.
        /// </summary>
        protected class CallContext : IDisposable
            {
            public Boolean IsTransact { get; }
            public Operation Operation { get; }
            public List<Message> OutgoingMessages { get; }

            public CallContext(Operation operation, Boolean transact)
                {
                this.Operation = operation;
                this.OutgoingMessages = new List<Message>();
                this.IsTransact = transact;
                }

            public void Dispose()
                {
                Operation.CallExit(this);
                }
            }
        }

    /// <summary>
    /// CUBE protocol <see cref="Operation"/> base class.
    ///
    /// This is the root of all protocol operations offered by the
    /// CUBE client, and additionally this class defines the abstraction
    /// for IO asynchronous operations which is used to implement all of
    /// the publicly exposed synchronous API functionality.
    /// 
    /// By itself, this class does not define any asynchronous behavior and
    /// is in essence an IO black hole.
    /// </summary>
    public abstract partial class Operation : IDisposable
        {
        public const String LocatorContentType = "locator-4077";

        protected readonly static IReadOnlyList<Message> NoMessages = new List<Message>();
        /// <summary>
        /// Lock taken by CallEnter and released by CallExit; derived classes also lock it to guard
        /// their own collections.
        /// </summary>
        protected readonly object _syncroot = new object();
        private CallContext _current;
        private PerformanceEvent _perfe;
        /// <summary>
        /// Per-instance number shown in ToString and so in every log header.
        /// </summary>
        private Int32 _sequence;

        public abstract String OperationName { get; }

        /// <summary>
        /// Indicates whether or not the operation has exited the pre-active state
        /// and has performed actual protocol transactions. Once that has happened,
        /// the operation is usually in the post-active state, in either failed or
        /// completion state. The <see cref="IsCompleted"/> flag can be checked to
        /// check whether the operation has succeeded or failed.
        /// </summary>
        public Boolean WasStarted => !(State is Initial);

        /// <summary>
        /// Indicates if the operation has completed, either successfully or with a failure.
        /// </summary>
        public Boolean IsCompleted => State is Complete;    // complete and failed

        /// <summary>
        /// Returns the error that occured to cause the
        /// failure of this operation.
        /// </summary>
        public Exception Error => (State as Failed)?.Error;

        /// <summary>
        /// Must be set before any transition that sends; Send uses it unchecked, while entering
        /// Final tolerates null.
        /// </summary>
        internal IOperationContext Context { get; set; }
        public event EventHandler Completed;
        /// <summary>
        /// Caller provided security context instance. Only use
        /// IClientSecurityContext objects from OperationContext instances.
        /// </summary>
        public IClientSecurityContext Security { get; set; }
        public IContingentAccessTicket Ticket { get; set; }
        /// <summary>
        /// A ticket is needed only when a security context is set and no ticket is attached yet.
        /// </summary>
        public virtual Boolean IsTicketRequired => Ticket == null && Security != null;

        protected StateBase State { get; private set; }
        protected Boolean WasDisposed { get; private set; }

        public Operation()
            {
            // Every operation starts in Initial, which WasStarted and the derived state machines
            // test for.
            this._sequence = ObjectNumberFactory.GetNextID();
            this.State = new Initial();
            }

        protected virtual Boolean ShowVerbose => ClassTrace.IsTraceEnabled(typeof(ConsensusOperationVerboseTraceFlag));

        protected virtual Boolean ShowState => ClassTrace.IsTraceEnabled(typeof(ConsensusOperationStateTraceFlag));

        protected virtual Boolean ShowCall => ClassTrace.IsTraceEnabled(typeof(ConsensusOperationCallTraceFlag));

        /// <summary>
        /// Warnings show whenever verbose tracing is on, even if the warnings flag is off.
        /// </summary>
        protected virtual Boolean ShowWarnings => this.ShowVerbose || ClassTrace.IsTraceEnabled(typeof(ConsensusOperationWarningsTraceFlag));

        protected virtual Boolean ShowIO => ClassTrace.IsTraceEnabled(typeof(ConsensusOperationIOTraceFlag));

        public override string ToString()
            {
            return this.GetType().Name + "(" + _sequence + ")";
            }

        protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
            {
            if (condition)
                {
                Log.Create(severity).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
                }
            }

        protected void Trace(bool condition, string message, params object[] data)
            {
            if (condition)
                {
                this.Trace(true, LogSeverity.debug, message, data);
                }
            }

        protected void TraceCall(String message)
            {
            if (this.ShowCall)
                {
                Log.Create(LogSeverity.highlight).WithHeader("[{0,-30}] {1}", this, message).Submit();
                }
            }

        protected void TraceIO(Boolean condition, String tag, Message message)
            {
            if (condition)
                {
                this.Trace(condition, "M5215-04: " + tag + " [" + message + "]", message.ToDebugString());
                }
            }

        protected void Warning(bool condition, string message, params object[] data)
            {
            if (condition)
                {
                Log.Create(LogSeverity.warning).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
                }
            }

        public void Dispose()
            {
            Dispose(true);
            GC.SuppressFinalize(this);
            }

        /// <summary>
        /// Disposing always moves to Final, even from an unfinished state; Final is not Complete,
        /// so disposal does not raise Completed.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
            {
            this.SetState(new Final());
            }

        protected CallContext CallEnter(Boolean transact, String origin)
            {
            // The lock is taken here and released only in CallExit, so each CallEnter must be
            // paired with disposal of the returned context, as Transact's using block does.
            Monitor.Enter(_syncroot);
            _current = new CallContext(this, transact);
            TraceCall("+++++ CALL from [" + origin + "] ...");
            return _current;
            }

        protected void CallExit(CallContext call)
            {
            // Only the current context releases the lock, so a stale or repeated dispose does
            // nothing and Monitor.Exit stays balanced.
            if (_current == call)
                {
                var temp = _current;
                _current = null;
                TraceCall("----- CALL");
                Monitor.Exit(_syncroot);
                // For non-transact calls the collected messages are sent after the lock is
                // released, so sending does not hold it.
                if (!temp.IsTransact)
                    {
                    foreach (var outgoingmessage in temp.OutgoingMessages)
                        {
                        Send(outgoingmessage);
                        }
                    }
                }
            }

        protected void Send(Message message)
            {
            TraceIO(this.ShowIO, "<((((", message);
            Context.Send(this, message);
            }

        protected void SetState(StateBase snew)
            {
            // A failure is logged before the transition, with its exception pruned to the
            // significant part.
            var sold = this.State;
            if (snew is Failed failed)
                {
                var exception = failed.Error.PruneToSignificant();
                this.Warning(ShowWarnings, "W4762-31: CUBE operation failed: " + exception.Message, exception);
                }
            // Order matters: ExitState sees the old State, State is then replaced, and EnterState
            // sees the new one. Derived overrides call base first and then react to the new state.
            ExitState(sold, snew);
            this.Trace(ShowState, "M4754-10: state [" + this.State.ToString().PadRight(30) + "] ----> [" + snew + "] ...");
            this.State = snew;
            EnterState(sold, snew);
            }

        protected virtual void EnterState(StateBase sold, StateBase snew)
            {
            // Both Succeeded and Failed derive from Complete, so this branch raises Completed for
            // either and returns.
            if (State is Complete)
                {
                TriggerCompleted();
                return;
                }
            else if (State is Failed failed)
                {
                _perfe.AddEventKey("CUBE.Unity.Client." + OperationName + ".Error");
                _perfe.AddEventKey("CUBE.Unity.Client." + OperationName + ".Error." + failed.Error?.GetType()?.Name);
                return;
                }
            else if (State is Final)
                {
                // The performance event exists only if the operation left Initial, and the context
                // is notified only if set.
                _perfe?.Dispose();
                Context?.Done(this);
                return;
                }
            }

        protected virtual void ExitState(StateBase sold, StateBase snew)
            {
            if (sold is Initial)
                {
                // Timing starts with the first transition out of Initial.
                _perfe = new PerformanceEvent("CUBE.Unity.Client." + OperationName);
                }
            }

        /// <summary>
        /// This function implements a blocking execution of a request-response
        /// chain; the individual request-response pairs are indivually synchronous,
        /// and all requests are executed in serial order. The response collection
        /// is provided after all of the request-response pairs are executed.
        /// </summary>
        public IEnumerable<Message> Transact(params Message[] messages)
            {
            var responseset = new List<Message>();
            using (var call = CallEnter(true, "Transact(" + messages.FirstOrDefault() + ")"))
                {
                // An exception here is not caught; it reaches the caller after the using block
                // releases the lock.
                OnTransactBefore();
                foreach (var message in messages)
                    {
                    TraceIO(this.ShowIO, "))))>", message);
                    // A failure on one message fails the operation, but the loop still feeds it
                    // the remaining messages.
                    try
                        {
                        OnTransact(message);
                        }
                    catch (Exception e)
                        {
                        this.Warning(true, "W4077-12: CUBE operation [" + this + "] transact error: " + e.Message, e);
                        SetState(new Failed(e));
                        }
                    }
                // Copied while the lock is held, so the returned list belongs to the caller.
                responseset.AddRange(call.OutgoingMessages ?? NoMessages);
                }
            return responseset;
            }

        protected virtual void OnTransactBefore()
            {
            }

        protected virtual void OnTransact(Message message)
            {
            // custom message handling
            if (message is ServiceStatusMessage servicestatus)
                {
                // Fallback for messages a derived class does not handle: status and failure
                // messages each fail the operation with a matching exception, and anything else is
                // only logged.
                SetState(new Failed(new ServiceStatusException(servicestatus.StatusCode, servicestatus.ErrorMessage)));
                return;
                }
            else if (message is TransmissionStatusMessage transmissionstatus)
                {
                SetState(new Failed(new TransmissionErrorException(transmissionstatus.StatusCode, transmissionstatus.ReasonText)));
                return;
                }
            else if (message is FailureMessage failure)
                {
                SetState(new Failed(ConvertFailureToException(failure)));
                return;
                }
            // message was ignored / not handled
            this.Warning(true, "W3950-01: message [" + message + "] was not used in state [" + State + "].");
            }

        private Exception ConvertFailureToException(FailureMessage failure)
            {
            Exception exception;
            // A rejected certificate gets a fixed message, while other reason codes go into the
            // text; ParseSummaryErrorMessage's result with the reason text then replaces the
            // exception.
            if (failure.ReasonCode == FailureReasonCode.CertificateRejected)
                {
                exception = new ContingentException("E5215-07: certificate rejected.");
                }
            else
                {
                exception = new ContingentException("E5215-06: CUBE contingent failure (" + failure.ReasonCode.ToString() + ").");
                }
            exception = exception.ParseSummaryErrorMessage(failure.ReasonText);
            return exception;
            }

        protected void SetFailed(String message)
            {
            SetFailed(new ApplicationException(message));
            }

        public void SetFailed(Exception error)
            {
            SetState(new Failed(error));
            }

        protected IContentLocator ExtractContentLocator(AttachResult attachresult)
            {
            // A locator that fails to deserialize is logged and returned as null rather than
            // failing the operation.
            try
                {
                return new ContentLocatorSerializer().Deserialize(attachresult.Content);
                }
            catch (Exception e)
                {
                this.Warning(true, "W4077-07: CUBE storage content locator loading failed.", e);
                return null;
                }
            }
        protected IEnumerable<IContentLocator> ExtractContentLocators(QueryMessage queryresponse)
            {
            // Yields lazily, skipping unreadable attachments, and a null response or attachment
            // list yields nothing. Example: three attachments with one unreadable give two
            // locators.
            foreach (var attachresult in queryresponse?.Attachments ?? Enumerable.Empty<AttachResult>())
                {
                var locator = ExtractContentLocator(attachresult);
                if (locator != null)
                    {
                    yield return locator;
                    }
                }
            }

        void TriggerCompleted()
            {
            // Raised synchronously with null event args, on the thread that made the state change.
            Completed?.Invoke(this, null);
            }
        }
    }
