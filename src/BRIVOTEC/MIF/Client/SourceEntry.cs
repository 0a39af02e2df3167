/*
 * Keeps one state machine for each remote MI source reachable through a CUBE service endpoint,
 * keyed by the service address text. Start moves it from Initial to Connecting, which sends an
 * empty query through Parent.QuerySource on a separate task. The answer returns as a
 * ConnectStatusEvent that leads either to Ready, after the status result is captured, or to
 * Failed. Entering Ready enables the source in the parent and leaving Ready disables it. Start
 * callers queued during Connecting are released once Ready or Failed is reached, and SourceMI is
 * rebuilt lazily from the latest status result.
 */
using BRIVOTEC.MIF.Data;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Data;
using Common;
using MIF;
using MIF.Converters;
using MIF.Data;
using MIF.Extensions;
using Common.Stateful;

namespace BRIVOTEC.MIF.Client
{
    /// <summary>
    /// Tracks the connection state of a remote MI source reached through a CUBE service endpoint.
    /// </summary>
    internal class SourceEntry : StatefulObject
    {
        // Nested Types
        private class Connecting : StateBase { }
        private class Ready : StateBase { }
        /// <summary>
        /// Holds the exception that made the initial request fail.
        /// </summary>
        private class Failed : StateBase
        {
            // Properties
            public Exception Error { get; }

            // Constructors
            public Failed(Exception error)
            {  
                Error = error;
            }
        }
        /// <summary>
        /// Start request whose task completes when the entry reaches Ready or Failed, or at once if
        /// it is not queued.
        /// </summary>
        private class StartEvent : WaitableEventTaskBase<int>
        {
            // Constructors
            public StartEvent() { }
        }
        /// <summary>
        /// Outcome of the initial query: Error is null on success, and Result is only read in that
        /// case.
        /// </summary>
        private class ConnectStatusEvent : EventBase
        {
            // Properties
            public MIResult Result { get; }
            public Exception? Error { get; }

            // Constructors
            public ConnectStatusEvent(MIResult result, Exception? error)
            {
                Result = result;
                Error = error;
            }
        }

        // Fields
        private readonly WaitableEventQueue<StartEvent> _startwaiters;
        /// <summary>
        /// Start events waiting for the connection attempt to finish; CompletePendingStarts
        /// completes and clears them.
        /// </summary>
        private readonly List<StartEvent> _pendingstarts = new();
        /// <summary>
        /// Replaced by InvalidateSource whenever the status changes, so SourceMI is recomputed on
        /// its next read.
        /// </summary>
        private Lazy<CubeMifSourceMI> _sourcemi;

        // Properties
        public NetworkAddress ServiceAddress => SEP.ServiceAddress;
        public bool IsAvailable => true;
        public string HostName => SourceMI.HostName;
        public string Key { get; }
        public CubeMifClient Parent { get; }

        /// <summary>
        /// Update can swap the descriptor, but Key keeps the address text taken at construction.
        /// </summary>
        public ServiceEndpointDescriptor SEP { get; private set; }
        public MIResult? StatusResult { get; private set; }
        public CubeMifSourceMI SourceMI => _sourcemi.Value;

        // Constructors
        public SourceEntry(CubeMifClient parent, ServiceEndpointDescriptor argument)
        {
            SEP = argument;
            Key = SEP.ServiceAddress.ToString();
            Parent = parent;

            _startwaiters = new();

            // Creates the first lazy source record; with no status yet, it holds only the service
            // address and IsConnected false.
            InvalidateSource();
            this.AddHandler<StartEvent>(ProcessStart);
            this.AddHandler<ConnectStatusEvent>(ProcessConnectStatus);
        }

        // Methods
        public override string ToString()
        {
            return $"{base.ToString()}({ServiceAddress})";
        }

        private void InvalidateSource()
        {
            _sourcemi = new(ValidateSource);
        }

        private CubeMifSourceMI ValidateSource()
        {
            CubeMifSourceMI result = new();
            result.ServiceAddress = ServiceAddress.ToString();

            if (StatusResult?.ExtractRecords<MIEnumerator>()?.FirstOrDefault() is MIEnumerator table)
            {
                result.IsConnected = true;
                result.ManagementDomainID = table.ManagementDomainID;
                result.HostName = table.HostName;
                result.OSVersion = table.OSVersion;
            }

            return result;
        }

        /// <summary>
        /// Establishes a connection to the query source (manager) if not already connected.
        /// </summary>
        public Task Start()
        {
            // Only the Initial state queues a start; in any other state, Connecting included, the
            // returned task is already complete.
            return State is Initial ? QueueEvent(new StartEvent()).Task : Task.FromResult(0);
        }

        public void Update(ServiceEndpointDescriptor argument)
        {
            SEP = argument;
        }

        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);

            if (snew is Connecting)
            {
                // The initial request runs on a separate task, so OnEnterState returns without
                // waiting for it; its outcome re-enters through QueueEvent.
                Task.Factory.StartNew(SendInitialRequest);
            }
            else if (snew is Ready)
            {
                Parent.EnableSource(this, true);
            }

            // Ready was handled above as well; this separate check releases waiters on both
            // success and failure.
            if (snew is Ready || snew is Failed)
            {
                CompletePendingStarts();
            }
        }

        private void CompletePendingStarts()
        {
            foreach (StartEvent waiter in _pendingstarts)
            {
                waiter.Complete();
            }
            _pendingstarts.Clear();
        }

        protected override void OnExitState(StateBase sold)
        {
            base.OnExitState(sold);

            if (sold is Ready)
            {
                Parent.EnableSource(this, false);
            }
        }

        private void ProcessStart(StartEvent e)
        {
            bool queued = false;

            // The checks run one after another, so a first start both leaves Initial and, now in
            // Connecting, is queued as a waiter.
            if (State is Initial)
            {
                SetState(new Connecting());
            }
            if (State is Connecting)
            {
                queued = _startwaiters.Enqueue(e);
                if (queued)
                {
                    _pendingstarts.Add(e);
                }
            }
            // A start that arrives in Ready or Failed, or that the waiter queue did not accept,
            // completes immediately.
            if (!queued)
            {
                e.Complete();
            }
        }

        private void ProcessConnectStatus(ConnectStatusEvent e)
        {
            // A status arriving in any state other than Connecting is reported as unhandled and
            // changes nothing.
            if (State is Connecting)
            {
                if (e.Error == null)
                {
                    // Status is captured before entering Ready, so Parent.EnableSource, called
                    // from OnEnterState, already sees the new SourceMI.
                    CaptureStatus(e.Result);
                    SetState(new Ready());
                }
                else
                {
                    SetState(new Failed(e.Error));
                }
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        private async void SendInitialRequest()
        {
            MIResult? result = null;
            Exception? error = null;

            try
            {
                result = await Parent.QuerySource(this, new MIQuery());
            }
            catch (Exception e)
            {
                Warning(true, $"W5180-02: initial request failed: {e.Message}", e);
                error = e;
            }

            // Both outcomes go through the event queue instead of SetState, so the transition
            // happens in the entry's own event processing; result is null whenever error is set.
            QueueEvent(new ConnectStatusEvent(result!, error));
        }

        private void CaptureStatus(MIResult result)
        {
            StatusResult = result;
            // Drops the cached SourceMI, so HostName and the other fields are rebuilt from this
            // result.
            InvalidateSource();
            Trace(true, LogSeverity.pimp, $"M5180-05: CUBE/MI capture source status:", result.ToDebugString());
        }
    }
}
