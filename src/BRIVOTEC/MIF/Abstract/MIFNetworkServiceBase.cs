using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Common;
using Common.Stateful;

using MIF;
using MIF.Serialization;

using BRIVOTEC.Diagnostics;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Network.Services.Abstract;
using BRIVOTEC.Security;

namespace BRIVOTEC.MIF.Abstract {
  /// <summary>
  /// Provides a base class for a network proxy service offering MIF access to, or the MIF status of,
  /// the local system.
  /// </summary>
  /// <remarks>
  /// MIF network services use the CUBE/MI communications protocol.  A service publication request is
  /// re-sent after a connection change event, or once a predefined interval (55 seconds, in this
  /// implementation) has passed since the last publication request.
  /// </remarks>
  public abstract class MIFNetworkServiceBase : NetworkServiceBase {
    /// <summary>
    /// Defines the publication interval for this service, in seconds.  Each service publication action resets
    /// a timer reflecting the time that has passed since the last publication request.  If the interval added to
    /// the last publication request time is earlier than the current time, then a new publication is to occur.
    /// This timer is used in addition to the rule that the publication cycle should be repeated each time a
    /// connection change occurs.
	/// </summary>
    public const double PublicationInterval = 60d - 5d; // Five-second margin for Generator response time.

	#region Instance data.
	/// <summary>
	/// Identifies the time of the most recent local network transport condition change.
	/// </summary>
	protected DateTime LastConnectionStatus { get; private set; }

	/// <summary>
	/// Identifies the time of the most recent publication activity.
	/// </summary>
	protected DateTime LastPublished { get; private set; }

	/// <summary>
	/// Identifies the time of the most recent publication request sent to the serviced device.
	/// </summary>
	protected DateTime LastPublicationRequestSent { get; private set; }

	/// <summary>
	/// Identifies the time of the most recent publication request that failed.
	/// </summary>
	protected DateTime LastPublicationFailedTime { get; private set; }

	/// <summary>
	/// Indicates whether protocol registration with the CUBE network dispatcher has been completed.
	/// </summary>
	protected bool WasRegistered { get; private set; }

	/// <summary>
	/// Access to the toolkit point source that is the MI proxy concrete class.
	/// </summary>
	private readonly Lazy<IMISource> _source;

	/// <summary>
	/// Receives events related to waiting for "Start".
	/// </summary>
	private readonly WaitableEventQueue<StartEvent> _startwaiters;
	#endregion

    /// <summary>
    /// Supports the CLI tool representation of this service.
    /// </summary>
    public string ManagementDomainID { get { return MIManager.Instance.ManagementDomainID; } }

    /// <summary>
    /// Specifies the CUBE network scope within which this service shall be resolvable.
    /// </summary>
    public virtual BindScope Scope { get { return BindScope.Local; } }

    /// <summary>
    /// Gets the identifying name of the service.
    /// </summary>
    public string ServiceName { get { return CubeMifConverter.GetServiceName(ManagementDomainID); } }

    /// <summary>
    /// Defines the time interval in seconds that this service shall wait following
    /// a failure before trying again to start up.
    /// </summary>
    public double ServiceRetryInterval { get { return 30; } } // 30 seconds.

	/// <summary>
	/// Gets the MIF source object that this network service represents.
	/// </summary>
	protected IMISource Source { get { return _source.Value; } }

	/// <summary>
	/// Provides the MIF source object that this network service represents.
	/// </summary>
	/// <returns>The MIF source object.</returns>
	protected abstract IMISource AcquireSource();

	/// <summary>
	/// Initializes this instance.
	/// </summary>
	/// <param name="adapter">The network adapter that this service is initialized with.</param>
	public MIFNetworkServiceBase(INetworkAdapter adapter)
	: base(adapter) {
		// Start callers wait in this queue until the service reaches Starting, Failed or Final;
		// OnEnterState completes them.
		_startwaiters = new WaitableEventQueue<StartEvent>();
		// Lazy defers the abstract AcquireSource call until first use, so it never runs from this
		// base constructor before the derived class is initialized.
		_source = new Lazy<IMISource>(AcquireSource);
		// The handlers are registered before the adapter events are hooked, so the first queued
		// Tick or ConnectionStatus event already has a handler.
		AddHandler<StartEvent>(ProcessStart);
		AddHandler<EnableEvent>(ProcessEnable);
		AddHandler<ConnectionStatusEvent>(ProcessConnectionStatus);
		AddHandler<PublicationStatusEvent>(ProcessPublicationStatus);
		AddHandler<ErrorEvent>(ProcessError);
		AddHandler<TickEvent>(ProcessTick);
		// Adapter callbacks only queue events; all state changes then happen on the
		// event-processing path rather than on the adapter's thread.
		adapter.Tick += delegate(object sender, EventArgs args) {
			QueueEvent(new TickEvent());
		};
		adapter.ConnectionChange += delegate(object sender, EventArgs args) {
			QueueEvent(new ConnectionStatusEvent());
		};
	}

	#region Tracing support.
	/// <summary>
	/// Indicates whether verbose trace messages shall appear on the console.
	/// </summary>
	protected virtual bool ShowVerbose { get { return ClassTrace.IsTraceEnabled(typeof(CubeMifServiceVerboseTraceFlag)); } }

	/// <summary>
	/// Indicates whether service I/O messages shall appear on the console.
	/// </summary>
	protected virtual bool ShowIO { get { return ClassTrace.IsTraceEnabled(typeof(CubeMifServiceIOTraceFlag)); } }

	/// <summary>
	/// Indicates whether event processing messages should appear on the console.
	/// </summary>
	protected override bool ShowEvents { get { return ClassTrace.IsTraceEnabled(typeof(CubeMifServiceEventsTraceFlag)); } }

	/// <summary>
	/// Indicates whether state processing messages should appear on the console.
	/// </summary>
	protected override bool ShowState { get { return ClassTrace.IsTraceEnabled(typeof(CubeMifServiceStateTraceFlag)); } }

	/// <summary>
	/// Indicates whether unprocessed events should appear on the console.
	/// </summary>
	protected override bool ShowUnprocessed { get { return true; } }

	/// <summary>
	/// Throws if the condition is not met.
	/// </summary>
	/// <param name="condition">The condition required.</param>
	/// <param name="message">An optional error message.</param>
	protected void Check(bool condition, string message = null) {
		// A null message falls back to the generic service-check text.
		if (!condition) {
			throw new ApplicationException(message ?? "E4126-16: CUBE/MI service check failed.");
		}
	}

	/// <summary>
	/// Traces the I/O message.
	/// </summary>
	/// <param name="prefix">The direction prefix.</param>
	/// <param name="message">The message.</param>
	protected void TraceIO(string prefix, Message message) {
		if (ShowIO) {
			Log.Create(LogSeverity.network).WithHeader("[{0,-30}] {1,-5} {2}-{3}-{4} [{5,-30}]:",
				this, prefix, message.Sender, message.Recipient, message.Timestamp.Ticks, message
			).WithData(ObjectDebugFormatter.ToDebugString(message)).Submit();
		}
	}
	#endregion // Tracing support.

	#region State processing.
	/// <summary>
	/// Handles new state events.
	/// </summary>
	/// <param name="snew">The new state.</param>
	protected override void OnEnterState(StatefulObject.StateBase snew) {
		// Entering Starting releases every queued Start waiter and begins registration and
		// publication through EnableEvent.
		base.OnEnterState(snew);
		if (snew is Starting) {
			_startwaiters.Complete(null, null);
			QueueEvent(new EnableEvent());
		} else if (State is Failed) {
			// Start waiters see the publication error; entering Final gives them
			// ObjectDisposedException.
			_startwaiters.Complete((State as Failed).Error, null);
		} else if (State is StatefulObject.Final) {
			_startwaiters.Complete(new ObjectDisposedException(GetType().Name), null);
		}
	}

	#region Start.
	/// <summary>
	/// Process a "Start" event.
	/// </summary>
	/// <param name="e">The event data.</param>
	private void ProcessStart(StartEvent e) {
		var complete = true;
		Exception error = null;
		try {
			// A first Start moves Initial to Starting, and the state-entry handler then queues
			// EnableEvent.
			if (State is StatefulObject.Initial) {
				SetState(new Starting());
			}
			if (State is Starting) {
				// In Starting the event is held until a later state change completes it, unless
				// Enqueue reports otherwise.
				complete = _startwaiters.Enqueue(e);
			} else if (!(State is Running)) {
				throw new InvalidOperationException(
					"E4852-10: can not start in state [" + (State?.ToString() ?? null) + "].");
			}
		} catch (Exception ex) {
			error = ex;
		}
		// Unless the event is held, it completes here, delivering any exception caught above to
		// the caller.
		if (complete) {
			e.Complete(error);
		}
	}
	#endregion

	#region Enable.
	/// <summary>
	/// Receivers MIF service registration completion events.
	/// </summary>
	/// <param name="e">The event data.</param>
	private void ProcessEnable(EnableEvent e) {
		try {
			if (State is Starting) {
				// Registration with the dispatcher happens once per instance; a retry from Failed
				// back to Starting only republishes.
				if (!WasRegistered) {
					if (Adapter.TryGetService<IServiceDispatcher>(out var d)) {
						d.RegisterService(this, MessageSelector);
						WasRegistered = true;
					} else {
						throw new NotSupportedException("E4121-02: CUBE dispatcher unavailable.");
					}
				}
				// The Running transition waits for the PublicationStatusEvent produced from the
				// publication response.
				SendPublicationRequest(LogSeverity.pimp);
			} else {
				ReportUnhandledEvent(e);
			}
		} catch (Exception ex) {
			Warning(true, "M4126-21: CUBE service MIF initialization failed [" + ex.GetType().Name + "].", ex);
			// Failures become an ErrorEvent, so the Failed state and its retry timer handle them
			// like any other failure.
			QueueEvent(new ErrorEvent(ex));
		}
	}
	#endregion

	#region Connection status.
	/// <summary>
	/// Receivers network status change events.
	/// </summary>
	/// <param name="e">The event data.</param>
	private void ProcessConnectionStatus(ConnectionStatusEvent e) {
		// A unique timestamp means two quick connection changes never share a time, so comparisons
		// with LastPublished stay ordered.
		LastConnectionStatus = UniqueTimeSource.GetUniqueTime();
	}
	#endregion

	#region Publication.
	/// <summary>
	/// Receivers publication response events.
	/// </summary>
	/// <param name="e">The event data.</param>
	private void ProcessPublicationStatus(PublicationStatusEvent e) {
		if (State is Starting) {
			if (e.Error == null) {
				// e.Timestamp is the response message's timestamp, which
				// ShouldSendPublicationRequest compares with LastConnectionStatus.
				LastPublished = e.Timestamp;
				SetState(new Running());
			} else {
				Warning(true, "M4126-20: CUBE/MI service publication failed [" + e.Error.GetType().Name + "] while starting:", e.Error);
				// A publication failure while Running keeps the service running; the periodic
				// request in ProcessTick retries.
				LastPublicationFailedTime = DateTime.UtcNow;
				SetState(new Failed(e.Error));
			}
		} else if (State is Running) {
			if (e.Error == null) {
				LastPublished = e.Timestamp;
			} else {
				LastPublicationFailedTime = DateTime.UtcNow;
			}
		} else {
			ReportUnhandledEvent(e);
		}
	}
	#endregion

	/// <summary>
	/// Process clock tick events.
	/// </summary>
	/// <param name="e">The event data.</param>
	private void ProcessTick(TickEvent e) {
		if (State is Failed failed) {
			// Retry fires once more than ServiceRetryInterval has passed; with 30 s, a failure at
			// 10:00:00 UTC restarts on the first tick after 10:00:30.
			if (failed.TimeEntered.AddSeconds(ServiceRetryInterval) < DateTime.UtcNow) {
				SetState(new Starting());
			}
		} else if (State is Running) {
			// Ticks in Starting or Initial do nothing; Starting leaves only through a publication
			// response or an error.
			if (ShouldSendPublicationRequest(out var severity)) {
				SendPublicationRequest(severity);
			}
		}
	}

	/// <summary>
	/// Indicates whether the a new service publication request should be sent now.
	/// </summary>
	/// <remarks>
	/// In addition to sending publication requests initially, or when a connection change occurs, the service
	/// also sends such requests periodically, resetting the timing of those actions.
	/// </remarks>
	private bool ShouldSendPublicationRequest(out LogSeverity severity) {
		bool rs;
		var now = DateTime.UtcNow;
		severity = LogSeverity.debug;
		// True while a request is outstanding, meaning sent after the last successful publication.
		var connectionOrRequestAhead = (LastPublished < LastPublicationRequestSent);
		// Keepalive: with a 55 s interval, a request sent at 12:00:00 becomes due on the first
		// tick after 12:00:55.
		if (LastPublicationRequestSent.AddSeconds(PublicationInterval) < now) {
			rs = true; // Send an overdue ('keepalive') publication request.
		} else if (LastPublished < LastConnectionStatus && !connectionOrRequestAhead) {
			severity = LogSeverity.highlight;
			rs = true; // Send notice of the new publication status.
		} else {
			rs = false;
		}
		return rs;
	}

	/// <summary>
	/// Receivers service failure events.
	/// </summary>
	/// <param name="e">The event data.</param>
	private void ProcessError(ErrorEvent e) {
		if (State is Failed) {
			// No action needed.
		} else {
			// Repeated errors while already Failed do not restart the retry timer held in
			// TimeEntered.
			SetState(new Failed(e.Error));
		}
	}
	#endregion

	#region Communication methods.
	/// <summary>
	/// Transacts the specified request network message to determine an outbound response network
	/// message, or null.
	/// </summary>
	/// <param name="inbound">The inbound request network message.</param>
	/// <returns>
	/// An outbound response network message, or null if there is no appropriate response.  It is the
	/// responsibility of the network transport layer to properly format, deliver and arbitrate response
	/// messages.
	/// </returns>
	public override IEnumerable<Message> Transact(Message inbound) {
		var rs = Enumerable.Empty<Message>();

		TraceIO("mif_>", inbound);

		// Relay requests are answered asynchronously through SendResponse, so the returned
		// sequence stays empty.
		if (inbound is RelayMessage r && r.IsRequest) {
			ReceiveRelayRequest(r);
		} else if (inbound is NetworkStatusMessage m && m.IsResponse) {
			rs = ReceivePublicationResponse(m);
		} else {
			rs = base.Transact(inbound);
		}
		// Materializing runs lazy iterators, such as ReceivePublicationResponse, exactly once, so
		// tracing and the caller see the same messages.
		rs = rs.ToList();
		foreach (var e in rs) {
			TraceIO("<_mif", e);
		}
		return rs;
	}

	/// <summary>
	/// Indicates whether an event should inhibit tracing.
	/// </summary>
	/// <param name="e">The event data.</param>
	/// <returns>True if the event data shall be traced, false if it shall be suppressed.</returns>
	protected override bool ShouldShowEvent(object e) {
		// Ticks arrive on every adapter timer event and would flood the event trace.
		return !(e is TickEvent);
	}

	/// <summary>
	/// Sends response data.
	/// </summary>
	/// <param name="message">The response message.</param>
	protected override void SendResponse(Message message) {
		// Only a default timestamp is replaced; a timestamp the caller set is kept.
		message.Timestamp = message.Timestamp == default ? TimestampFactory.GetNextTimestamp() : message.Timestamp;
		TraceIO("<_mif", message);
		base.SendResponse(message);
	}
	#endregion // Communication methods.

	#region Actions.
	/// <summary>
	/// Starts the current service instance.
	/// </summary>
	public Task Start() {
		var e = QueueEvent(new StartEvent());
		return e.Task;
	}

	/// <summary>
	/// Makes this service known to the network.
	/// </summary>
	/// <param name="severity">Conveys the importance of the trace message.</param>
	private void SendPublicationRequest(LogSeverity severity) {
		var m = CreateServicePublishRequest(ServiceName, false, Scope);
		Trace(ShowVerbose, severity, "R5177-13: CUBE/MI publish service " + ServiceName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " ...");
		// Recorded from the message, not the clock, so it lines up with response timestamps
		// compared in ShouldSendPublicationRequest.
		LastPublicationRequestSent = m.Timestamp;
		SendRequest(m);
	}
	#endregion

	#region Event processing.
	#region Publication response.
    /// <summary>
    /// Receives a network service publication response.
    /// </summary>
    /// <param name="response">The response data.</param>
    private IEnumerable<Message> ReceivePublicationResponse(NetworkStatusMessage response) {
		// This is an iterator, so nothing here runs until the sequence is enumerated, which
		// Transact forces with ToList.
		Exception e = null;
		var r = response.Contents.OfType<ServiceResolverElement>().FirstOrDefault();
		if (r != null) {
			// A status code of 0 means success; a response with no resolver element also counts as
			// a failure.
			e = (r.StatusCode == ServiceResolverStatusCode.Successful) ? null :
				new ApplicationException("E4122-06: service publication failed (" + r.StatusCode + "): " + r.ErrorMessage);
		} else {
			e = new ApplicationException("E5177-14: publication response data missing.");
		}
		// The pending request is cleared before the event is queued, so MessageSelector no longer
		// accepts a duplicate response for it.
		ClearPendingRequest(response.RequestTimestamp);
		QueueEvent(new PublicationStatusEvent(e, response.Timestamp));
		yield break;
	}
	#endregion

	/// <summary>
	/// Receive MI request to CUBE network services relay messages.
	/// </summary>
	/// <param name="request">The request data.</param>
	private async void ReceiveRelayRequest(RelayMessage request) {
		var ms1 = new MemoryStream();
		MIResult r = null;
		// The response is created before the query so that any error can still be returned to the
		// requester as an MIResult.
		var response = RelayMessage.CreateResponse(request);
		response.Type = request.Type;
		try {
			Check(request.IsRequest);
			await request.Body.CopyToAsync(ms1);
			// The body is buffered whole and rewound so the deserializer reads from the start of a
			// seekable stream.
			ms1.Position = 0;
			var content = new MISerializer().Deserialize(ms1);
			switch (content) {
				case MIQuery q:
					r = await Source.Query(q);
					break;
				case null:
					throw new ArgumentException("E4126-18: CUBE/MI service request was missing content.");
				default:
					throw new NotSupportedException("E4126-17: CUBE/MI service did not support [" + content + "].");
			}
		} catch (Exception e) {
			Warning("W4062-04: CUBE/MI network service error [" + e.GetType().Name + "]: " + e.Message, e);
			r = new MIResult {
				ErrorMessage = e.ToSummaryString(),
				Origin = GetType().FullName
			};
		} finally {
			ms1.Dispose();
		}
		try {
			// The response header is sent first; the serialized result is then streamed into
			// response.Body.
			SendResponse(response);
			using (var ms2 = ms1 = new MemoryStream()) {
				new MISerializer().Serialize(r, ms1);
				// Rewind after serializing, or CopyToAsync would copy nothing.
				ms1.Position = 0;
				await ms1.CopyToAsync(response.Body);
			}
			response.Body.Flush();
		} catch (Exception e) {
			Warning("W5189-15: CUBE/MI response sending failed:", e);
		}
	}
	#endregion

	/// <summary>
	/// Matches messages that are addressed to this service or addressed to no service in particular.
	/// </summary>
	/// <param name="message">The message.</param>
	/// <returns>
	/// True if the message should be selected, false otherwise.
	/// </returns>
	private bool MessageSelector(Message message) {
		bool rs;
		if (message is RelayMessage r) {
			// Select an inbound request message specifying the CUBE/MI protocol service.
			rs = (r.Type.Kind == MessageKind.ManagementInformation);
		} else {
			// Select an inbound response message to a pending request of this service.
			rs = message.IsResponse && (GetPendingRequest(message.RequestTimestamp) != null);
		}
		return rs;
	}

	#region Inner classes.
	/// <summary>
	/// Defines the "starting" state of the current service instance.
	/// </summary>
	class Starting : StatefulObject.StateBase { }

	/// <summary>
	/// Defines the "running" state of the current service instance.
	/// </summary>
	class Running : StatefulObject.StateBase { }

	/// <summary>
	/// Represents a failed publication.
	/// </summary>
	class Failed : StatefulObject.StateBase {
		/// <summary>
		/// Provides the error that triggered this condition.
		/// </summary>
		public Exception Error { get; }

		/// <summary>
		/// Specifies the time at which this state was entered.
		/// </summary>
		public DateTime TimeEntered { get; }

		/// <summary>
		/// Initializes this instance.
		/// </summary>
		/// <param name="error">The error.</param>
		public Failed(Exception error) {
			Error = error;
			TimeEntered = DateTime.UtcNow;
		}
	}
	#endregion

	#region -- Event Types --
	/// <summary>
	/// Defines the event transmitted with a "Start" request.
	/// </summary>
	protected class StartEvent : StatefulObject.WaitableEventTaskBase<int> { }

	/// <summary>
	/// Describes the service publication "enabled" event.
	/// </summary>
	protected class EnableEvent : StatefulObject.EventBase { }

	/// <summary>
	/// Describes a local network physical connection status change event.
	/// </summary>
	protected class ConnectionStatusEvent : StatefulObject.EventBase { }

	/// <summary>
	/// Describes a publication status event.
	/// </summary>
	protected class PublicationStatusEvent : StatefulObject.EventBase {
		/// <summary>
		/// The exception if the publication failed.
		/// </summary>
		public Exception Error { get; }

		/// <summary>
		/// Identifies the timestamp of the publication sent.
		/// </summary>
		public DateTime Timestamp { get; }

		/// <summary>
		/// Initializes this instance.
		/// </summary>
		/// <param name="error">The error exception if the publication status failed.</param>
		/// <param name="ts">Specifies the publication timestamp.</param>
		public PublicationStatusEvent(Exception error, DateTime ts) {
			Error = error;
			Timestamp = ts;
		}
	}

	/// <summary>
	/// Describes a service timer event.
	/// </summary>
	protected class TickEvent : StatefulObject.EventBase { }

	/// <summary>
	/// Describes a serious service error.
	/// </summary>
	protected class ErrorEvent {
		/// <summary>
		/// The error condition.
		/// </summary>
		public Exception Error { get; }

		/// <summary>
		/// Initializes this instance.
		/// </summary>
		/// <param name="ex">The error condition.</param>
		public ErrorEvent(Exception ex) {
			Error = ex;
		}
	}
	#endregion // Event Types.
}
}
