/*
 * Drives one consensus replication exchange as an event-driven state machine, backed by a context
 * that snapshots a node's distributed state. Start queues a StartEvent: the first start moves the
 * observer from Initial to Working, runs the subclass's OnEnterWorking, and parks the start event
 * in a waitable queue. Responses and service statuses arrive as queued events and are acted on
 * only while Working. A CompleteEvent or ErrorEvent moves the observer to Completed or Failed, and
 * that transition completes the parked start events with Result or the error. Subclasses send
 * through SendRequest, which registers the observer with the replication service before the
 * message goes out.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Network.Physical;
using Common;
using Common.Stateful;
using Common.Statistics;

namespace BRIVOTEC.Consensus.Replication
{
    /// <summary>
    /// MasterList and the three timestamps are captured once in the constructor, while Adapter,
    /// LocalAddress, Replication and Database are read from the node on every access.
    /// </summary>
    class ConsensusReplicationContext : IReplicationContext
    {
        public INetworkAdapter Adapter => Node.Adapter;
        public DateTime LML { get; }
        public DateTime LMM { get; }
        public DateTime LMA { get; }
        public NetworkAddress LocalAddress => Node.Address;
        public MasterList MasterList { get; }
        NetworkConsensusNode Node { get; }
        public IReplicationService Replication => Node.Replication;

        public ConsensusReplicationContext(NetworkConsensusNode node, IDistributedState ds)
        {
            Node = node;
            MasterList = ds.MasterList;
            LMM = ds.LastModifiedMaster;
            LML = ds.LastModifiedLocal;
            LMA = ds.LastModifiedAttachment;
        }

        public BRIVOTEC.Consensus.Database.Abstract.IBRIVOTECDA Database => Node.Database;

        public void Send(BRIVOTEC.Network.Message message)
        {
            // The replication service's ReceiveMessage is handed to the node together with the
            // outgoing message.
            Node.SendToNetwork(message, Replication.ReceiveMessage);
        }
    }

    abstract class ConsensusReplicationObserver : StatefulObject, IReplicationObserver
    {
        #region Private Fields

        /// <summary>
        /// Holds the start events accepted while Working; they are completed together on entering
        /// Completed or Failed.
        /// </summary>
        private readonly WaitableEventQueue<StartEvent> _triggers;

        /// <summary>
        /// Created on entering Working and disposed on Completed or Failed; it stays null if the
        /// observer fails before ever working.
        /// </summary>
        private PerformanceEvent _perfe;

        #endregion Private Fields


        #region Public Constructors

        public ConsensusReplicationObserver(IReplicationContext context)
        {
            Context = context;
            CompletionSource = new TaskCompletionSource<ConsensusReplicationResult>();
            _triggers = new WaitableEventQueue<StartEvent>();
            Result = new ConsensusReplicationResult();

            AddHandler<StartEvent>(ProcessStart);
            AddHandler<ResponseEvent>(ProcessResponse);
            AddHandler<ServiceStatusEvent>(ProcessServiceStatus);
            AddHandler<CompleteEvent>(ProcessComplete);
            AddHandler<ErrorEvent>(ProcessError);
        }

        #endregion Public Constructors


        #region Protected Properties

        protected abstract string KindName { get; }

        protected override bool ShowEvents => false;

        protected override bool ShowState => ClassTrace.IsTraceEnabled(typeof(ConsensusReplicationStateTraceFlag));

        protected TaskCompletionSource<ConsensusReplicationResult> CompletionSource { get; }

        protected IReplicationContext Context { get; }

        protected int LastRID { get; set; }

        protected ConsensusReplicationResult Result { get; }

        protected virtual bool Verbose => ClassTrace.IsTraceEnabled(typeof(ConsensusReplicationObserver));

        #endregion Protected Properties


        #region Protected Methods

        protected void Check(bool condition, string message = null)
        {
            // Falls back to a generic assertion message when none is given.
            if (!condition) throw new ApplicationException(message ?? "E4757-10: CUBE replication CHECK assertion failed.");
        }

        protected override void OnEnterState(StatefulObject.StateBase snew)
        {
            // The base handling runs before the state-specific steps below.
            base.OnEnterState(snew);

            if (snew is Working)
            {
                _perfe = new PerformanceEvent($"CUBE.Unity.Replication.{KindName}");
                // The performance event is started before the subclass hook, so the hook's work is
                // included in its timing.
                OnEnterWorking();
            }
            else if (snew is Completed)
            {
                _perfe?.Dispose();

                // The start events are completed later through DeferredCompletionWorker rather
                // than inline, and each one receives the shared Result object.
                DeferredCompletionWorker.Instance.QueueWork(() =>
                {
                    _triggers.Complete(null, e => e.Result = Result);
                });
            }
            else if (snew is Failed failed)
            {
                // The error keys are added only when a performance event exists, so a failure
                // straight from Initial, such as an ErrorEvent before any start, is not tagged.
                if (null != _perfe)
                {
                    _perfe.AddEventKey($"CUBE.Unity.Replication.{KindName}.Error");
                    _perfe.AddEventKey($"CUBE.Unity.Replication.{KindName}.{failed.Error.GetType().Name}");

                    _perfe?.Dispose();
                    _perfe = null;
                }

                // Unlike completion, failure completes the parked start events immediately with
                // the stored error.
                _triggers.Complete(failed.Error, null);
            }
        }

        protected abstract void OnEnterWorking();

        protected abstract void OnReceiveResponse(RelayMessage response);

        protected void SendRequest(RelayMessage request)
        {
            Context.Replication.RegisterRequest(request, this);
            Context.Send(request);
        }

        #endregion Protected Methods


        #region Private Methods

        private void ProcessStart(StartEvent e)
        {
            var success = false;
            Exception error = null;

            try
            {
                // Only the first start changes state; entering Working runs OnEnterWorking, and an
                // exception from it is caught below.
                if (State is StatefulObject.Initial) SetState(new Working());

                // The state is checked again because OnEnterWorking may already have moved the
                // observer out of Working.
                if (State is Working) success = _triggers.Enqueue(e);
            }
            catch (Exception ee)
            {
                error = ee;
            }

            // A start that was not enqueued is finished at once, with the caught exception or with
            // null if nothing was thrown. This covers a start after completion or failure and an
            // enqueue that returned false.
            if (!success) e.Complete(error);
        }

        private void ProcessResponse(ResponseEvent e)
        {
            // Responses are passed to the subclass only while Working; in any other state they are
            // reported as unhandled.
            if (State is Working)
                OnReceiveResponse(e.Response);
            else
                ReportUnhandledEvent(e);
        }

        private void ProcessServiceStatus(ServiceStatusEvent e)
        {
            if (State is Working)
            {
                // A null error message is replaced by a default text, so the Failed state always
                // carries an exception with a message.
                var error = new ApplicationException(e.Status.ErrorMessage ?? "E4768-07: unspecified service-status error.");

                SetState(new Failed(error));
            }
            else
                ReportUnhandledEvent(e);
        }

        private void ProcessComplete(CompleteEvent e)
        {
            // Completion is accepted only from Working; a CompleteEvent before Start or after
            // failure is reported, not applied.
            if (State is Working)
                SetState(new Completed());
            else
                ReportUnhandledEvent(e);
        }

        private void ProcessError(ErrorEvent e)
        {
            // Any state except Failed, including Initial and Completed, moves to Failed on an
            // error.
            if (State is Failed)
                ReportUnhandledEvent(e);
            else
                SetState(new Failed(e.Error));
        }

        #endregion Private Methods


        #region Implementation of IReplicationObserver

        public Task<ConsensusReplicationResult> Start()
        {
            // The returned task finishes when the observer completes or fails, or at once if the
            // start is refused.
            return QueueEvent(new StartEvent()).Task;
        }

        public virtual IEnumerable<BRIVOTEC.Network.Message> ReceiveResponse(RelayMessage message)
        {
            // Because this is an iterator, QueueEvent runs only when the caller enumerates the
            // returned sequence, which is always empty.
            QueueEvent(new ResponseEvent(message));
            yield break;
        }

        public virtual void ReceiveServiceStatus(ServiceStatusMessage status)
        {
            QueueEvent(new ServiceStatusEvent(status));
        }

        #endregion Implementation of IReplicationObserver


        #region Nested Classes

        private class Working : StateBase
        {
        }

        private class Completed : StateBase
        {
        }

        private class Failed : StateBase
        {
            /// <summary>
            /// Carries the exception used to tag the performance event and to fail the parked start
            /// events.
            /// </summary>
            public Failed(Exception error)
            {
                Error = error;
            }

            public Exception Error { get; }
        }

        private class StartEvent : WaitableEventTaskBase<ConsensusReplicationResult>
        {
        }

        protected class ResponseEvent : EventBase
        {
            public ResponseEvent(RelayMessage response)
            {
                Response = response;
            }

            public RelayMessage Response { get; }
        }

        protected class ServiceStatusEvent : EventBase
        {
            public ServiceStatusEvent(ServiceStatusMessage status)
            {
                Status = status;
            }

            public ServiceStatusMessage Status { get; }
        }

        protected class CompleteEvent : EventBase
        {
        }

        protected class ErrorEvent : EventBase
        {
            public ErrorEvent(Exception error)
            {
                Error = error;
            }

            public Exception Error { get; }
        }

        #endregion Nested Classes
    }
}
