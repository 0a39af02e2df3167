/*
 * Runs one connection between the local network adapter and a remote peer as an event-driven state
 * machine. Public calls (Start, Dispatch, Stop, Dispose) and adapter notifications only queue
 * events, and the handlers registered in the constructor perform the state changes. A connection
 * moves from Initial to Connecting, then Ready, then Closing or Failed, and reaches Final only
 * after disposal; outgoing connectors restart from Closing or Failed on adapter ticks. During
 * setup, link-status frames carry adapter data and routing rules through two replication queues,
 * with RQ_OUT sending local rules and RQ_IN receiving remote ones. Messages travel over logical
 * channels in frames that are flow-controlled by acks, and subclasses supply FrameSendWork and
 * feed received frames into FrameReceive.
 */
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Network.Diagnostics;
using BRIVOTEC.Network.Exceptions;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Network.Physical.Elements;
using BRIVOTEC.Network.Routing;
using Common;
using Common.Buffering;
using Common.Statistics;
using Common.Stateful;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BRIVOTEC.Network.Sockets.Abstract
{
	abstract class Connector : StatefulObject, IChannelContext, IConnector
	{
		#region Lifecycle

		public Connector( INetworkAdapter adapter )
		{
			// The static seed is shared by all connectors, and Interlocked keeps each number
			// distinct even when connectors are built concurrently; ToString appends it so that
			// instances can be told apart in traces.
			_sequence = Interlocked.Increment(ref _sequenceseed);

			this.Adapter = adapter ?? throw new ArgumentNullException("adapter");

			this.Channels = new ChannelMap(this);
			this.Channels.DebugTag = adapter.LocalAddress.ToString();

			// RQ_OUT holds rules pulled from the local adapter that are waiting to go to the
			// remote. RQ_IN holds rules received from the remote that are waiting to be pushed
			// into the adapter.
			this.RQ_OUT = new RoutingReplicationQueue();
			this.RQ_IN = new RoutingReplicationQueue();

			_sendqueue = new Queue<MessageSendEvent>();
			_disposewaiters = new WaitableEventQueue<DisposeEvent>();

			// Each handler maps one event class, and public calls and adapter callbacks only queue
			// these events.
			AddHandler<StartEvent>(ProcessStart);
			AddHandler<SetupTriggerEvent>(ProcessSetupTrigger);
			AddHandler<SetupCompletedEvent>(ProcessSetupCompleted);
			AddHandler<AdapterDataEvent>(ProcessAdapterData);
			AddHandler<BindTriggerEvent>(ProcessBindTrigger);
			AddHandler<LinkStatusScheduleEvent>(ProcessLinkStatusSchedule);
			AddHandler<ChannelBufferAvailableEvent>(ProcessChannelBufferAvailable);
			AddHandler<RoutingChangeEvent>(ProcessRoutingChange);
			AddHandler<RoutingFlushToRemoteEvent>(ProcessRoutingFlushToRemote);
			AddHandler<RoutingNetworkDataEvent>(ProcessRoutingNetworkData);
			AddHandler<MessageSendEvent>(ProcessMessageSend);
			AddHandler<MessageReceiveEvent>(ProcessMessageReceive);
			AddHandler<DisposeEvent>(ProcessDispose);
			AddHandler<CloseEvent>(ProcessClose);
			AddHandler<ErrorEvent>(ProcessError);
			AddHandler<TickEvent>(ProcessTick);

			// These subscriptions are removed in OnEnterFinal; until then adapter routing changes
			// and ticks arrive here as queued events.
			Adapter.RoutingChange += RoutingChangeNotification;
			Adapter.Tick += AdapterTickNotification;
		}

		#endregion

		#region Tracing
		protected virtual bool Verbose => ClassTrace.IsTraceEnabled(typeof(ConnectorVerboseTraceFlag));
		protected override bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(ConnectorEventsTraceFlag));
		protected override bool ShowState => ClassTrace.IsTraceEnabled(typeof(ConnectorStateTraceFlag));
		/// <summary>
		/// Frame tracing can be enabled per adapter, when the adapter exposes diagnostics, or
		/// globally through the trace flag.
		/// </summary>
		protected bool ShowFrames => ((Adapter as INetworkAdapterDiagnostics)?.ShowConnectorFrames ?? false) || ClassTrace.IsTraceEnabled(typeof(ConnectorFrameTraceFlag));
		protected bool ShowRouting => ClassTrace.IsTraceEnabled(typeof(ConnectorRoutingTraceFlag));
		protected virtual bool ShowWarnings => Verbose || ClassTrace.IsTraceEnabled(typeof(ConnectorWarningTraceFlags));
		public override string ToString() => base.ToString() + "(" + _sequence + ")";
		protected void Warning(string message, params object[] data) => LogMessageExtensions.WithData(LogMessageExtensions.WithHeader(Log.CreateWarning(), message), data).Submit();
		/// <summary>
		/// Ticks arrive on every adapter tick, so they are kept out of event traces.
		/// </summary>
		protected override bool ShouldShowEvent(object e) => !(e is TickEvent);
		#endregion

		#region Public - API

		public void Start()
		{
			QueueEvent(new StartEvent());
		}

		/// <summary>
		/// The message must be a RelayMessage, otherwise the cast throws before anything is queued.
		/// The returned task belongs to the send event and is completed in MessageReceiveFinal,
		/// once the remote sends a Final frame on the message's channel.
		/// </summary>
		public Task Dispatch(Message message)
		{
			MessageSendEvent ev = new MessageSendEvent((RelayMessage)message)
			{
			};

			return (QueueEvent(ev).Task);
		}

		public void Stop()
		{
			QueueEvent(new CloseEvent());
		}

		/// <summary>
		/// The lock guards only subscription changes; OnStateChanged raises the event with null
		/// arguments.
		/// </summary>
		public event EventHandler StateChanged
		{
			add
			{
				lock (_notificationlock)
					_statechanged += value;
			}
			remove
			{
				lock (_notificationlock)
					_statechanged -= value;
			}
		}

		#endregion

		#region StateMachine - Control

		protected override void OnStateChanged(StateBase sold, StateBase snew)
		{
			base.OnStateChanged(sold, snew);
			_statechanged?.Invoke(this, null);
		}

		protected override void OnEnterState(StateBase snew)
		{
			base.OnEnterState(snew);

			// The SetupTriggered flag makes sure that a given Connecting instance queues its setup
			// trigger only once, even if the state is entered again.
			if (snew is Connecting)
			{
				Connecting connecting = (Connecting)snew;

				if (!connecting.SetupTriggered)
				{
					connecting.SetupTriggered = true;
					QueueEvent(new SetupTriggerEvent());
				}
			}
			else if (snew is Ready)
			{
				OnEnterReady();
			}
			else if (snew is Failed)
			{
				OnEnterTerminating();
			}
			else if (snew is Terminating)
			{
				OnEnterTerminating();
			}
			else if (snew is Final)
			{
				OnEnterFinal();
			}
		}

		protected override void OnExitState(StateBase sold)
		{
			base.OnExitState(sold);

			// A failed attempt is counted only if State already reports Failed while Connecting is
			// being exited. OnEnterReady resets the count, and ProcessError logs the detailed
			// error only while the count is 0.
			if (sold is Connecting)
			{
				if (State is Failed)
					_attemptcounter++;
			}
			else if (sold is Ready)
			{
				OnExitReady();
			}
		}

		/// <summary>
		/// Resets the retry bookkeeping and logs a recovery message once after an unavailable
		/// period. It then queues a routing pull for rules that appeared since setup, and a bind
		/// that inserts this connector's routes into the adapter.
		/// </summary>
		private void OnEnterReady()
		{
			_attemptcounter = 0;
			_lastconnected = DateTime.UtcNow;
			_lastclosed = default(DateTime);

			if (_wasunavailable)
			{
				_wasunavailable = false;
				Trace(true, LogSeverity.success, $"M4055-24: connector {RemoteEP} recovered.");
			}

			Trace(Verbose, $"M5097-18: sent {RQ_OUT.TotalCount} and received {RQ_IN.TotalCount} routing rules during setup.");

			QueueEvent(new RoutingChangeEvent());
			QueueEvent(new BindTriggerEvent());
		}

		private void OnExitReady()
		{
			_lastclosed = DateTime.UtcNow;
		}

		protected virtual void OnEnterTerminating()
		{
			QueueEvent(new CloseEvent());
		}

		/// <summary>
		/// Final needs three things: a Closing or Failed state, a prior dispose request, and the
		/// subclass's consent. A connector that is closed but not disposed stays in Terminating,
		/// where an outgoing connector can still restart.
		/// </summary>
		protected virtual void TryEnterFinal()
		{
			if (State is Terminating && _wasdisposed && CanEnterFinal)
				SetState(new Final());
		}

		/// <summary>
		/// Unsubscribes from the adapter, completes every waiting dispose event, and then runs the
		/// base disposal.
		/// </summary>
		protected virtual void OnEnterFinal()
		{
			Adapter.RoutingChange -= RoutingChangeNotification;
			Adapter.Tick -= AdapterTickNotification;

			_disposewaiters.Complete(null, null);
			base.Dispose(true);
		}

		#endregion

		#region Properties - Common

		public INetworkAdapter Adapter
		{
			get;
		}

		public abstract object LocalEP
		{
			get;
		}

		#endregion

		#region Properties - Instantiation

		public virtual NetworkAddress LocalAddress => Adapter.LocalAddress;

		public abstract bool IsInbound
		{
			get;
		}

		public abstract object RemoteEP
		{
			get;
		}

		protected AdapterData LocalAdapterData
		{
			get;
			private set;
		}

		public AdapterData RemoteAdapterData
		{
			get;
			private set;
		}

		/// <summary>
		/// Stays null until the remote's adapter data is accepted during setup; RoutingAdapterWrite
		/// does nothing while it is null.
		/// </summary>
		public virtual NetworkAddress RemoteAddress => (RemoteAdapterData?.AdapterAddress);

		#endregion

		#region Properties - Runtime

		protected BufferPool BP => BufferPool.Instance;

		public Exception Error => (State as Failed)?.Error;

		public virtual bool IsConnected => State is Ready;
		/// <summary>
		/// Inbound connectors count as closed as soon as they terminate because CanRestart is false
		/// for them; outgoing ones count as closed only in Final.
		/// </summary>
		public virtual bool IsClosed => (IsInbound && State is Terminating) || (State is Final);
		public virtual bool IsFailed => State is Failed;
		/// <summary>
		/// Connecting derives from Installing, so frame I/O is allowed both during setup and when
		/// Ready.
		/// </summary>
		public virtual bool IsIOEnabled => State is Installing || State is Ready;
		protected virtual bool CanEnterFinal => true;
		protected virtual bool CanRestart => !IsInbound;

		protected ChannelMap Channels
		{
			get;
		}

		/// <summary>
		/// This value is in seconds. ProcessTick restarts an outgoing connector once this long has
		/// passed since it entered Terminating: with entry at t=0s, the first tick after t=5s
		/// queues a StartEvent.
		/// </summary>
		protected int ConnectRetryTimeout => 5;

		#endregion

		#region States

		/// <summary>
		/// WasFailedBefore is true only when ProcessStart creates the state as a restart from
		/// Closing or Failed.
		/// </summary>
		protected class Connecting : Installing
		{
			public bool SetupTriggered;
			public readonly bool WasFailedBefore;

			public Connecting(bool wasfailed)
			{
				this.WasFailedBefore = wasfailed;
			}
		}

		protected class Ready : StateBase
		{
			public Ready()
			{
			}
		}

		protected abstract class Installing : StateBase
		{
			protected Installing()
			{
			}
		}

		protected abstract class Terminating : StateBase
		{
			public DateTime TimeEntered
			{
				get;
			}

			/// <summary>
			/// This UTC timestamp is the reference point for the retry delay in ProcessTick.
			/// </summary>
			public Terminating()
			{
				this.TimeEntered = DateTime.UtcNow;
			}
		}

		protected class Closing : Terminating
		{
			public Closing()
			{
			}
		}

		protected class Failed : Terminating
		{
			public Exception Error
			{
				get;
			}

			public Failed(Exception error)
			{
				this.Error = error;
			}

			/// <summary>
			/// Appends the error's type name after TrimSuffix, or empty parentheses when there is
			/// no error.
			/// </summary>
			public override string ToString() => base.ToString() + "(" + Error?.GetType().Name?.TrimSuffix("Exception") + ")";
		}

		#endregion

		#region Events

		protected abstract class ChannelEvent : EventBase
		{
			public LogicalChannel Channel
			{
				get;
			}

			protected ChannelEvent(LogicalChannel channel)
			{
				Channel = channel;
			}
		}

		protected abstract class TransferEvent : StateBase
		{
			public readonly IAsyncResult AR;

			public TransferEvent(IAsyncResult ar)
			{
				AR = ar;
			}
		}

		private class StartEvent : EventBase
		{
			public StartEvent()
			{
			}
		}

		private class SetupTriggerEvent : EventBase
		{
			public SetupTriggerEvent()
			{
			}
		}

		private class SetupCompletedEvent : EventBase
		{
			public SetupCompletedEvent()
			{
			}
		}

		protected class AdapterDataEvent : EventBase
		{
			public AdapterData AD
			{
				get;
			}

			public AdapterDataEvent(AdapterData ad)
			{
				AD = ad;
			}
		}

		private class BindTriggerEvent : EventBase
		{
			public BindTriggerEvent()
			{
			}
		}

		private class LinkStatusScheduleEvent : EventBase
		{
			public LinkStatusScheduleEvent()
			{
			}
		}

		protected class RoutingChangeEvent : EventBase
		{
			public RoutingChangeEvent()
			{
			}
		}

		protected class RoutingFlushToRemoteEvent : EventBase
		{
			public RoutingFlushToRemoteEvent()
			{
			}
		}

		protected class RoutingNetworkDataEvent : EventBase
		{
			/// <summary>
			/// True when the remote still has further rule batches to send after this one.
			/// </summary>
			public readonly bool More;

			public RoutingNetworkDataEvent(bool more)
			{
				More = more;
			}
		}

		protected class ChannelBufferAvailableEvent : EventBase
		{
			public IncomingLogicalChannel Channel
			{
				get;
			}

			public ChannelBufferAvailableEvent(IncomingLogicalChannel channel)
			{
				this.Channel = channel;
			}
		}

		/// <summary>
		/// Carries the message and its outgoing channel, which is allocated on the first send
		/// attempt; the int task result is completed when the remote finishes the channel.
		/// </summary>
		protected class MessageSendEvent : WaitableEventTaskBase<int>, IMessageSendContext
		{
			public RelayMessage Message
			{
				get;
			}

			public OutgoingLogicalChannel Channel
			{
				get;
				set;
			}

			public MessageSendEvent(RelayMessage message)
			{
				Message = message;
			}
		}

		protected class MessageReceiveEvent : EventBase
		{
			public RelayMessage Message
			{
				get;
			}

			public MessageReceiveEvent(RelayMessage relay)
			{
				this.Message = relay;
			}
		}

		protected class MessageAckEvent : EventBase
		{
			public LogicalChannel Channel
			{
				get;
			}

			public MessageAckEvent(LogicalChannel channel)
			{
				Channel = channel;
			}
		}

		protected class TickEvent : EventBase
		{
			public TickEvent()
			{
			}
		}

		protected class CloseEvent : EventBase
		{
			public CloseEvent()
			{
			}
		}

		protected class ErrorEvent : EventBase
		{
			public Exception Error
			{
				get;
			}

			public ErrorEvent(Exception error)
			{
				this.Error = error.PruneToSignificant();
			}
		}

		protected class DisposeEvent : WaitableEventBase
		{
			public DisposeEvent()
			{
			}
		}

		#endregion

		#region Event Handlers

		/// <summary>
		/// From Initial this is the first connect. From Closing or Failed, only an outgoing
		/// connector restarts, and only if OnResetOutgoing agrees. The reset clears the local
		/// adapter data and both routing queues so that setup runs again from scratch.
		/// </summary>
		private void ProcessStart(StartEvent e)
		{
			if (State is Initial)
			{
				SetState(new Connecting(false));
			}
			else if (State is Terminating && CanRestart)
			{
				if (OnResetOutgoing())
					SetState(new Connecting(true));
				else
					Warning($"W4055-13: connector [{this}] could not restart in state [{State}].");
			}
			else
			{
				ReportUnhandledEvent(e);
			}
		}

		/// <summary>
		/// Setup errors are turned into an ErrorEvent, so they end in Failed instead of escaping
		/// the handler.
		/// </summary>
		private void ProcessSetupTrigger(SetupTriggerEvent e)
		{
			try
			{
				if (State is Connecting)
					OnInitialize();
			}
			catch (Exception error)
			{
				QueueEvent(new ErrorEvent(error));
			}
		}

		private void ProcessSetupCompleted(SetupCompletedEvent e)
		{
			if (State is Connecting)
				SetState(new Ready());
		}

		private void ProcessAdapterData(AdapterDataEvent e)
		{
			try
			{
				// Remote adapter data is accepted only during setup; in any later state it is
				// reported as unhandled.
				if (State is Connecting)
					AdapterDataAccept(e);
				else
					ReportUnhandledEvent(e);
			}
			catch (Exception error)
			{
				QueueEvent(new ErrorEvent(error));
			}
		}

		/// <summary>
		/// Runs after Ready and inserts routes through this connector into the adapter; a failure
		/// fails the connection.
		/// </summary>
		private void ProcessBindTrigger(BindTriggerEvent e)
		{
			try
			{
				Adapter.Bind(this, BindAction.RouteInsert);
			}
			catch (Exception error)
			{
				QueueEvent(new ErrorEvent(error));
			}
		}

		private int _linkstatusrequestcounter;

		/// <summary>
		/// The counter is reset before sending, so any LinkStatusSchedule call made during or after
		/// this send queues a new event. For example, three schedule calls before the event runs
		/// raise the counter to 3 and still produce only one frame.
		/// </summary>
		private void ProcessLinkStatusSchedule(LinkStatusScheduleEvent e)
		{
			_linkstatusrequestcounter = 0;
			LinkStatusSend(nameof(ProcessLinkStatusSchedule));
		}

		private void ProcessRoutingChange(RoutingChangeEvent e)
		{
			// Routing is pulled here only when Ready; during setup LinkInitialize fills RQ_OUT.
			if (State is Ready)
				RoutingAdapterRead();
		}

		private void ProcessRoutingFlushToRemote(RoutingFlushToRemoteEvent e)
		{
		}

		private void ProcessRoutingNetworkData(RoutingNetworkDataEvent e)
		{
			// Pushes the received rules into the adapter. If the remote has more batches, it only
			// schedules another status frame to carry the ack. After the last batch during setup,
			// it marks incoming routing as finished and checks whether setup can conclude.
			RoutingAdapterWrite();

			if (e.More)
			{
				LinkStatusSchedule(nameof(ProcessRoutingNetworkData));
				return;
			}

			if (State is Connecting)
			{
				_setuprtfin = true;
				TryConcludeSetup();
			}
		}

		private void ProcessChannelBufferAvailable(ChannelBufferAvailableEvent e)
		{
			// Receiver-side flow control: when an incoming channel frees buffer space and its ack
			// was held back, the ack is sent now.
			if (e.Channel.IsAckPending)
				MessageSendAck(e.Channel);
		}

		private void ProcessMessageSend(MessageSendEvent e)
		{
			try
			{
				// Sends are kept in order, and the flush stops at the first message whose channel
				// has no buffer space, so later messages wait behind it.
				_sendqueue.Enqueue(e);
				MessageSendQueueFlush();
			}
			catch (Exception error)
			{
				QueueEvent(new ErrorEvent(error));
			}
		}

		private void ProcessMessageReceive(MessageReceiveEvent e)
		{
			Adapter.Dispatch(e.Message, this);
		}

		private void ProcessError(ErrorEvent e)
		{
			// Only the first error moves the connector to Failed. For outgoing connectors, the
			// detailed error is logged on the first attempt, and the unavailable message appears
			// once until OnEnterReady reports recovery.
			if (!(State is Failed))
			{
				if (!(IsInbound))
				{
					if (_attemptcounter == 0)
					{
						Trace(ShowWarnings, LogSeverity.error, $"E3924-12: CUBE network connector {RemoteEP} [{this}] attempt {_attemptcounter} error [{e.Error.GetType().Name}] " +
							$"in state [{State}]:", e.Error);
					}

					if (!_wasunavailable)
					{
						Trace(ShowWarnings, LogSeverity.error, $"E5169-01: connector {RemoteEP} unavailable.", e.Error);
						_wasunavailable = true;
					}
				}

				new PerformanceEvent(new string[] { "CUBE.Network.Connector.Error" }).Dispose();

				SetState(new Failed(e.Error));
			}

			// Failed is a Terminating state, so every error also retries Final; this succeeds only
			// after a dispose request.
			if (State is Terminating)
				TryEnterFinal();
		}

		private void ProcessTick(TickEvent e)
		{
			// While Closing or Failed, an outgoing connector queues a StartEvent on each tick
			// after the retry delay; the first one processed moves it back to Connecting.
			Terminating terminating = (State as Terminating);

			if (terminating != null)
			{
				if (!IsInbound)
				{
					if (terminating.TimeEntered.AddSeconds(ConnectRetryTimeout) < DateTime.UtcNow)
						QueueEvent(new StartEvent());
				}
			}
		}

		private void ProcessClose(CloseEvent e)
		{
			// From Connecting or Ready this enters Closing, whose OnEnterTerminating queues
			// another CloseEvent that lands in the next branch and attempts Final.
			if (IsIOEnabled)
			{
				SetState(new Closing());
			}
			else if (State is Closing)
			{
				TryEnterFinal();
			}
			else if (!(State is Failed) && !(State is Final))
			{
				ReportUnhandledEvent(e);
			}
		}

		/// <summary>
		/// The first dispose in Initial goes straight to Final. In Connecting it fails the
		/// connection and completes this event at once. In Ready or Terminating it parks the event
		/// until Final completes all waiters. Later disposes before Final also wait, and an
		/// exception is logged and completes the event.
		/// </summary>
		private void ProcessDispose(DisposeEvent e)
		{
			bool incomplete = false;

			try
			{
				if (!(_wasdisposed))
				{
					Trace(false, $"M4055-16: disposing in state [{State}] ...");

					_wasdisposed = true;

					if (State is Initial)
					{
						SetState(new Final());
					}
					else if (State is Connecting)
					{
						QueueEvent(new ErrorEvent(new ConnectionClosedException("E4055-15: connector disposed.")));
					}
					else if (State is Ready)
					{
						_disposewaiters.Enqueue(e);
						QueueEvent(new CloseEvent());
						incomplete = true;
					}
					else if (State is Terminating)
					{
						_disposewaiters.Enqueue(e);
						TryEnterFinal();
						incomplete = true;
					}
					else
					{
						ReportUnhandledEvent(e);
					}
				}
				else if (!(State is Final))
				{
					_disposewaiters.Enqueue(e);
					incomplete = true;
				}
			}
			catch (Exception exception)
			{
				Warning($"W4055-14: dispose error:\n{exception.ToSummaryString()}", exception);
			}

			if (!(incomplete))
				e.Complete(null);
		}

		#endregion

		#region Event Handlers - Routing [ConnectorMainThread]

		private void RoutingChangeNotification(object sender, EventArgs e)
		{
			QueueEvent(new RoutingChangeEvent());
		}

		/// <summary>
		/// Batches that are null or empty are ignored, including their More flag, so no ack or
		/// setup progress follows from them.
		/// </summary>
		private void RoutingDataReceive(RoutingData routingdata)
		{
			if ((routingdata.Rules != null) && (routingdata.Rules.Length != 0))
			{
				RQ_IN.Write(routingdata);
				QueueEvent(new RoutingNetworkDataEvent(routingdata.More));
			}
		}

		private void RoutingAckReceive(RoutingAck routingack)
		{
			// The remote acknowledged rules up to this timestamp, so they are committed out of
			// transmission before setup is checked.
			RQ_OUT.Commit(routingack.TimestampCommited);
			TryConcludeSetup();
		}

		private void TryConcludeSetup()
		{
			if (State is Connecting)
			{
				// Setup is complete once every local rule has been acknowledged and the remote's
				// last batch has arrived; until then, each check schedules another status frame to
				// keep the exchange going.
				bool outright = (!RQ_OUT.IsInTransmission && !RQ_OUT.IsDataPending);
				bool inright = (_setuprtfin);

				if (outright && inright)
					QueueEvent(new SetupCompletedEvent());
				else
					LinkStatusSchedule(nameof(TryConcludeSetup));
			}
		}

		/// <summary>
		/// Acknowledges the received batch by sending RQ_IN.First as the committed timestamp and
		/// committing it locally in the same step.
		/// </summary>
		private FrameHeader RoutingAckToFrame(FrameHeader frame)
		{
			if (RQ_IN.IsInTransmission)
			{
				var routingack = new RoutingAck() { TimestampCommited = RQ_IN.First };
				frame = frame.WithControl(routingack);
				RQ_IN.Commit(routingack.TimestampCommited);
			}

			return (frame);
		}

		/// <summary>
		/// Sends at most four rules per frame, and More tells the remote whether batches remain;
		/// for example, 10 pending rules go out as 4, 4 and 2 with More set to true, true, false.
		/// </summary>
		private FrameHeader RoutingDataToFrame(FrameHeader frame)
		{
			FrameHeader outframe = frame;

			if (RQ_OUT.IsDataPending)
			{
				var routingdata = new RoutingData();
				routingdata.Rules = (RQ_OUT.Read(4).ToArray());
				routingdata.More = (RQ_OUT.IsDataPending);

				Trace(ShowRouting, $"M4032-01: RQ_OUT.Read {routingdata.Rules.Length} rules(s)");
				
				outframe = frame.WithControl(routingdata);

				Trace(ShowRouting, $"M3987-03: <---- RDATA ({routingdata.Rules?.Length}):", ObjectDebugFormatter.ToDebugString(routingdata));
			}
			
			return outframe;
		}

		/// <summary>
		/// Pushes every received rule into the adapter under the remote address, then schedules a
		/// status frame so the ack reaches the remote.
		/// </summary>
		private void RoutingAdapterWrite()
		{
			if (RemoteAddress != null)
			{
				RoutingRule[] rules = (RQ_IN.Read(int.MaxValue).ToArray());
				var routingadapter = (Adapter as INetworkAdapterRouting);

				if (routingadapter != null)
				{
					Trace(( 0 < rules.Length) && ShowRouting, $"M4031-02: r---> write {rules.Length} rule(s) ...");
					routingadapter.RoutingPush(RemoteAddress, rules);
				}

				LinkStatusSchedule(nameof(RoutingAdapterWrite));
			}
		}

		/// <summary>
		/// Pulls only rules newer than RQ_OUT.Last, and schedules a status frame only when it found
		/// any.
		/// </summary>
		private void RoutingAdapterRead()
		{
			var routingadapter = (Adapter as INetworkAdapterRouting);

			if (routingadapter != null)
			{
				RoutingRule[] rules = routingadapter.RoutingPull(RQ_OUT.Last).ToArray();

				if (rules.Length != 0)
				{
					Trace(ShowRouting, $"M4031-02: <---r found {rules.Length} rule(s)" + ((RQ_OUT.Last != default(DateTime)) ? (" after " + RQ_OUT.Last.ToString("o")) : "") + " ...");

					RQ_OUT.Write(rules);
					LinkStatusSchedule(nameof(RoutingAdapterRead));
				}
				else
				{
					Trace(ShowRouting, $"M4032-06: <---r nothing.");
				}
			}
		}

		#endregion

		#region Event Handlers - General [ConnectorXXXpThread]

		private void AdapterTickNotification(object sender, EventArgs e)
		{
			QueueEvent(new TickEvent());
		}

		#endregion

		#region Async Methods [ConnectorXXXpThread]

		/// <summary>
		/// SetupCompletedEvent is private, so an override can reach Ready only through this base
		/// method or through TryConcludeSetup.
		/// </summary>
		protected virtual void OnInitialize()
		{
			QueueEvent(new SetupCompletedEvent());
		}

		#endregion

		#region Runtime Members

		/// <summary>
		/// Returning false blocks the restart, which leaves the connector in Closing or Failed with
		/// a warning.
		/// </summary>
		protected virtual bool OnResetOutgoing()
		{
			LocalAdapterData = null;
			RQ_OUT.Reset();
			RQ_IN.Reset();
			return (true);
		}

		/// <summary>
		/// Queues a dispose event and blocks until it completes. _wasdisposed is checked again
		/// because the event may already have been handled by the time QueueEvent returns. From
		/// inside event processing it only warns, since completion depends on the processing it
		/// would block.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if (!(_wasdisposed))
			{
				DisposeEvent ev = new DisposeEvent();

				ev = QueueEvent(ev);

				if (!_wasdisposed)
				{
					if (IsProcessing)
					{
						Warning(true, "W5066-32: dispose should not occur in event processing.", Log.GetStackTrace());
					}
					else
					{
						ev.Wait();
					}
				}
			}
		}

		#endregion

		#region Fields
		private EventHandler _statechanged;
		private object _notificationlock = new object();
		private static int _sequenceseed;
		protected readonly int _sequence;
		private DateTime _lastconnected;
		private DateTime _lastclosed;
		private bool _wasunavailable;
		private int _attemptcounter;

		private readonly RoutingReplicationQueue RQ_OUT;
		private readonly RoutingReplicationQueue RQ_IN;

		private readonly Queue<MessageSendEvent> _sendqueue;
		private readonly WaitableEventQueue<DisposeEvent> _disposewaiters;
		/// <summary>
		/// Set when the remote's last routing batch arrives during setup.
		/// </summary>
		private bool _setuprtfin;
		private bool _wasdisposed;

		#endregion

		#region Async Message Routing (ConnectorMainThread)

		/// <summary>
		/// The head message stays queued until MessageSendData reports that its channel had buffer
		/// space.
		/// </summary>
		private void MessageSendQueueFlush()
		{
			while ((0 < _sendqueue.Count))
			{
				MessageSendEvent e = _sendqueue.Peek();

				if (!MessageSendData(e))
					break;

				_sendqueue.Dequeue();
			}
		}

		#endregion

		#region FrameHeader Operations (ConnectorMainThread)

		protected abstract void FrameSendWork(FrameHeader frame);

		/// <summary>
		/// The channel is resolved first, and control elements are handled in frame order before
		/// any payload. A relay message needs an incoming channel and a data ack needs an outgoing
		/// one; otherwise ProtocolErrorException leaves this method.
		/// </summary>
		protected virtual void FrameReceiveWork(FrameHeader frame)
		{
			LogicalChannel channel = ChannelAcquire(frame);

			foreach (object element in frame.ControlElements)
			{
				if (element is AdapterData adapterdata)
				{
					AdapterDataReceive(adapterdata);
				}
				else if (element is RoutingData routingdata)
				{
					RoutingDataReceive(routingdata);
				}
				else if (element is RoutingAck routingack)
				{
					RoutingAckReceive(routingack);
				}
				else if (element is RelayMessage relay)
				{
					if (channel is IncomingLogicalChannel incomingchannel)
						MessageReceiveBegin(incomingchannel, relay);
					else
						throw new ProtocolErrorException("E3971-10: relay-message requires incoming channel.");
				}
				else if (element is DataAck ack)
				{
					if (channel is OutgoingLogicalChannel outgoingchannel)
						MessageReceiveAck(outgoingchannel, ack, frame);
					else
						throw new ProtocolErrorException("E3971-11: data-ack requires outgoing channel.");
				}
				else
				{
					Warning("W3966-02: link element [" + element + "] was not used.");
				}
			}

			// On an outgoing channel, a Final flag means the remote received the whole message.
			if (channel is IncomingLogicalChannel)
				MessageReceiveData((IncomingLogicalChannel)(channel), frame);
			else if ((channel is OutgoingLogicalChannel) && ((frame.Flags & FrameFlags.Final) != 0))
				MessageReceiveFinal((OutgoingLogicalChannel)channel);
		}

		private void MessageReceiveBegin(IncomingLogicalChannel channel, RelayMessage relay)
		{
			// Records the remote as the relay's Via, registers the relay in the channel, and hands
			// it to the adapter through a queued event.
			relay.Via = RemoteAddress;
			channel.MessageAdd(relay);
			QueueEvent(new MessageReceiveEvent(relay));
		}

		private void MessageReceiveData(IncomingLogicalChannel channel, FrameHeader frame)
		{
			if (((frame.Flags & FrameFlags.Data) != 0) && (0 < frame.DataLength))
			{
				channel.WriteData(frame.Data, frame.DataOffset, frame.DataLength);
			}

			if ((frame.Flags & FrameFlags.Final) != 0)
				channel.WriteFinal();

			// Always attempts an ack; MessageSendAck sends a frame only if an ack or an unsent
			// final is pending.
			MessageSendAck(channel);
		}

		private void MessageReceiveAck(OutgoingLogicalChannel channel, DataAck ack, FrameHeader frame)
		{
			// Once an ack frees space at the remote, the channel's send context is queued again if
			// data remains and the channel is not final.
			channel.ReadAck(ack);

			if (!(channel.IsFinal) && channel.IsDataPending)
				QueueEvent(channel.SendContext);
		}

		private void MessageReceiveFinal(OutgoingLogicalChannel channel)
		{
			// Completes the Dispatch task and frees the channel.
			channel.SendContext.Complete(null);
			Channels.Release(channel);
		}

		private bool MessageSendData(MessageSendEvent e)
		{
			FrameHeader outframe;
			bool outreturn = false;

			outframe = new FrameHeader();

			try
			{
				// The first attempt allocates the channel and marks the frame as Start with the
				// message itself as control data.
				if (e.Channel == null)
				{
					e.Channel = Channels.AllocateOutgoing(e);

					outframe.Flags |= FrameFlags.Start;
					outframe.ControlElements.Add(e.Message);
				}

				// Returns true whenever the channel had buffer space, even if ReadData produced no
				// frame to send; with no space it returns false and the flush stops.
				if (0 < e.Channel.BufferAvailable)
				{
					outframe.SCN = (e.Channel.SCN);
					outframe.RCN = (e.Channel.RCN);

					if (e.Channel.ReadData(outframe))
					{
						FrameSend(outframe);
						outframe = null;
					}

					outreturn = true;
				}
			}
			finally
			{
				// A frame that was not handed to FrameSend returns its pooled buffer here.
				if (outframe != null)
					FrameCleanup(outframe);
			}

			return (outreturn);
		}

		private void MessageSendAck(IncomingLogicalChannel channel)
		{
			DataAck ack;
			FrameFlags flags = default(FrameFlags);

			ack = channel.WriteAck();

			flags |= (channel.IsFinal ? FrameFlags.Final : 0);

			// After the final ack is sent, the channel is marked closed and released, so the final
			// goes out only once.
			if ((ack != null) || (channel.IsFinal && !(channel.IsClosed)))
			{
				FrameSend(new FrameHeader()
				{
					SCN = (channel.SCN),
					RCN = (channel.RCN),
					Flags = (flags),
				}.WithControl(ack));

				if (channel.IsFinal)
				{
					channel.IsClosed = true;
					Channels.Release(channel);
				}
			}
		}

		#endregion

		#region AdapterData Operations (ConnectorMainThread)

		/// <summary>
		/// Local adapter data goes out once per connection attempt: the first call takes the first
		/// public binding, and later calls return null until OnResetOutgoing clears it. First()
		/// throws when the adapter has no public binding.
		/// </summary>
		private AdapterData AdapterDataRead()
		{
			AdapterData outreturn;

			if (LocalAdapterData == null)
			{
				List<AdapterData> bindings = (Adapter.GetAdapterBindings(BindScope.Public).ToList());

				Trace(Verbose, $"M4056-31: found {bindings.Count} local adapter bindings:", ObjectDebugFormatter.ToDebugString(bindings));

				LocalAdapterData = (bindings.First());
				outreturn = (LocalAdapterData);
			}
			else
			{
				outreturn = null;
			}

			return (outreturn);
		}

		private void AdapterDataReceive(AdapterData adapterdata)
		{
			// A remote that reports this adapter's own address is a loopback connection; the
			// exception propagates out of FrameReceiveWork.
			if (adapterdata.AdapterAddress == LocalAddress)
				throw new ConnectorLoopbackException("E4030-01: loopback connection fails.");

			QueueEvent(new AdapterDataEvent(adapterdata));
		}

		protected virtual void AdapterDataAccept(AdapterDataEvent e)
		{
			RemoteAdapterData = (e.AD);
			LinkStatusSchedule(nameof(AdapterDataAccept));
		}

		#endregion

		#region LinkStatus Operations (ConnectorMainThread)

		protected void LinkInitialize()
		{
			// The outgoing side sends the first status frame, while an inbound connector waits for
			// the remote to start.
			RoutingAdapterRead();	// build up the queue with initial rules

			if (!IsInbound)
				LinkStatusSchedule(nameof(LinkInitialize));
		}

		protected void LinkStatusSchedule(string tag = null)
		{
			// Only the increment from 0 to 1 queues an event, so repeated requests before
			// ProcessLinkStatusSchedule runs share one frame.
			if (1 == Interlocked.Increment(ref _linkstatusrequestcounter))
				QueueEvent(new LinkStatusScheduleEvent());
		}

		/// <summary>
		/// Builds a frame with adapter data (during setup), a routing ack and routing data; the
		/// frame is sent even when it carries no control element.
		/// </summary>
		protected void LinkStatusSend(string tag = null)
		{
			FrameHeader outframe = new FrameHeader();

			if (State is Connecting)
				outframe = outframe.WithControl(AdapterDataRead());

			outframe = RoutingAckToFrame(outframe);
			outframe = RoutingDataToFrame(outframe);

			FrameSend(outframe);
		}

		#endregion

		#region LogicalChannel Operations (ConnectorMainThread)

		protected LogicalChannel ChannelAcquire(FrameHeader frame)
		{
			LogicalChannel outreturn;

			// A nonzero SCN selects an incoming channel, passing the Start flag; otherwise a
			// nonzero RCN selects an outgoing channel. When both are zero the frame carries only
			// link control, and no warning is given.
			if (frame.SCN != 0)
				outreturn = Channels.LookupIncoming(frame.SCN, (frame.Flags & FrameFlags.Start) != 0);
			else if (frame.RCN != 0)
				outreturn = Channels.LookupOutgoing(frame.RCN);
			else
				outreturn = null;

			if (outreturn == null)
			{
				if ((frame.RCN != 0) || (frame.SCN != 0))
					Warning("W3971-08: channel for frame [" + frame + "] was not found.");
			}

			return (outreturn);
		}

		#endregion

		#region Frame Operations (Workers) (ConnectorMainThread)

		protected void FrameReceive(FrameHeader frame)
		{
			Trace(ShowFrames, "M4031-05: ====> frame [" + frame + "]" + ((0 < frame.ControlElements.Count) ? (" with [" + string.Join(", ", frame.ControlElements) + "]") : null));
			FrameReceiveWork(frame);
		}

		protected void FrameSend(FrameHeader frame)
		{
			Trace(ShowFrames, "M4031-04: <==== frame [" + frame + "]" + ((0 < frame.ControlElements.Count) ? (" with [" + string.Join(", ", frame.ControlElements) + "]") : null));
			FrameSendWork(frame);
		}

		protected void FrameCleanup(FrameHeader frame)
		{
			// The buffer reference is cleared after release so that the buffer cannot be returned
			// to the pool twice.
			if (frame.BufferToRelease != null)
			{
				BufferPool.Instance.Release(frame.BufferToRelease);
				frame.BufferToRelease = null;
			}
		}

		#endregion

		#region IChannelContext Implementation

		/// <summary>
		/// Channel callbacks are turned into queued events so that acks and sends run inside event
		/// processing.
		/// </summary>
		void IChannelContext.OnBufferAvailable(IncomingLogicalChannel channel)
		{
			QueueEvent(new ChannelBufferAvailableEvent(channel));
		}

		void IChannelContext.OnDataAvailable(OutgoingLogicalChannel channel)
		{
			QueueEvent(channel.SendContext);
		}

		#endregion
	}
}
