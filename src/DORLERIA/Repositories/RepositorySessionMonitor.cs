/*
 * Tracks one repository session as an event-driven state machine: public calls queue status,
 * manifest and enable events, and the registered handlers act on them according to the current
 * state. Entering StatusInquiry or ManifestInquiry starts an asynchronous lookup whose outcome is
 * queued back as a completed or error event, so its result is applied by a handler rather than by
 * the task continuation. Requests that arrive during an inquiry wait in two queues that are
 * released when Ready is entered and failed when Disabled or Failed is entered. A Ready status is
 * reused for sixty seconds, and Failed schedules a retry whose delay comes from a timer that is
 * reported to on each success and failure.
 */
using System;
using System.Threading.Tasks;
using Common;
using Common.Configuration;
using Common.Stateful;
using DORLERIA.Diagnostics;
using DORLERIA.Extensions;
using DORLERIA.Manifest;
using DORLERIA.Repositories.Data;
using DORLERIA.Security;

namespace DORLERIA.Repositories;

internal class RepositorySessionMonitor : StatefulObject
{
	/// <summary>
	/// Seconds; both the shortest retry delay and the window in which Failed answers cached status
	/// requests with its stored error.
	/// </summary>
	private const Double FailStateTTLInitial = 5.0;
	private const Double FailStateTTLMaximum = 180.0;
	/// <summary>
	/// Seconds a Ready status is reused; the refresh timer is set one second later so the status
	/// has already expired when the timer's request arrives.
	/// </summary>
	private const Double StatusTTL = 60.0;

	/// <summary>
	/// Status and manifest requests parked during an inquiry; on entering Ready they are queued
	/// again as events and handled afresh against the new state.
	/// </summary>
	private readonly WaitableEventQueue<WaitableEvent> _readywaiters;
	/// <summary>
	/// Manifest requests waiting on a running manifest lookup; completed with its result or error
	/// when Ready is re-entered.
	/// </summary>
	private readonly WaitableEventQueue<GetManifestEvent> _manifestwaiters;

	/// <summary>
	/// Limits the STATUS warning to the first error after a success; entering Ready clears it.
	/// </summary>
	private Boolean _wasfailed;
	private Int32 ID { get; }

	internal RepositoryMonitor Parent { get; }
	public IRepositoryLocator Repository { get; }
	private SigmoidTimer RetryDelay { get; }

	public Boolean IsEnabled { get; private set; }
	private global::Security.Context.ISecurityContext? Security { get; }
	private TimerScheduler Timers => TimerScheduler.Instance;
    public String UserName => Security?.UserName ?? "anonymous";

    public RepositorySessionMonitor(RepositoryMonitor parent, IRepositoryLocator repository, global::Security.Context.ISecurityContext security)
	{
		Parent = parent;
		Repository = repository;
		ID = ObjectIDFactory.Allocate();
		IsEnabled = true;
		Security = security;

		// Entering Ready reports a success and each error event reports a failure; its Timeout is
		// the delay before a status retry from Failed, bounded by the two constants.
		RetryDelay = new SigmoidTimer()
		{
			MinimumDelay = RepositorySessionMonitor.FailStateTTLInitial,
			MaximumDelay = RepositorySessionMonitor.FailStateTTLMaximum,
		};

		_readywaiters = new WaitableEventQueue<WaitableEvent>();
		_manifestwaiters = new WaitableEventQueue<GetManifestEvent>();

		AddHandler<GetStatusEvent>(ProcessGetStatus);
		AddHandler<InquiryCompletedEvent>(ProcessInquiryCompleted);
		AddHandler<GetManifestEvent>(ProcessGetManifest);
		AddHandler<ManifestCompletedEvent>(ProcessManifestCompleted);
		AddHandler<EnableEvent>(ProcessEnable);
		AddHandler<ErrorEvent>(ProcessError);
    }
	public override String ToString()
    {
		return $"{GetType().Name}({ID.ToString()})";
    }

    protected Boolean Verbose => ClassTrace.IsTraceEnabled(typeof(RepositoryMonitorVerboseTraceFlag));
    protected override Boolean ShowEvents => ClassTrace.IsTraceEnabled(typeof(RepositorySessionEventsTraceFlag));
    protected override Boolean ShowState => ClassTrace.IsTraceEnabled(typeof(RepositorySessionStateTraceFlag));

    /// <summary>
    /// Builds a snapshot in three awaited steps; a session error skips manifest and settings and
    /// lands in ConnectError, while manifest errors are recorded by PopulateManifest and never
    /// reach this catch.
    /// </summary>
    public async Task<RepositoryMonitorStatus> GetStatus(Boolean nocache)
    {
		var repositorylocation = this.Repository.Location; // must capture before entering the actor loop (might change)
		var result = new RepositoryMonitorStatus();
		result.Location = repositorylocation;
		result.DisplayName = Repository.GetDisplayName();
		result.HostName = Repository.HostName;

		try
		{
			result.Session = await GetSessionStatus(nocache);
			await PopulateManifest(result);
			await PopulateSettings(result);
		}
		catch (Exception e)
		{
			result.ConnectError = e;
		}

		return result;
	}

    public Task<RepositorySessionStatus> GetSessionStatus(Boolean nocache)
	{
		return this.QueueEvent(new GetStatusEvent(nocache)).Task;
	}

	public Task<IManifestEntry> GetManifest()
	{
		return this.QueueEvent(new GetManifestEvent()).Task;
    }

	/// <summary>
	/// Moves Expires into the past, so the next status request finds the cached status expired and
	/// starts a new inquiry; has no effect in any other state.
	/// </summary>
	public void Expire()
    {
		if (this.State is Ready ready)
		{
			ready.Expires = default(System.DateTime);
        }
    }

    public void SetShouldConnect(Boolean enable)
    {
		_ = this.QueueEvent(new EnableEvent(enable)); //DontRespectEnabled
    }

	/// <summary>
	/// Starts the work each state stands for. Ready resets the retry delay and warning flag,
	/// releases waiters and schedules a refresh; Disabled fails waiters with a cancellation; Failed
	/// fails waiters with its error and schedules a retry.
	/// </summary>
	protected override void OnEnterState(StateBase snew)
	{
		base.OnEnterState(snew);

		if (this.State is StatusInquiry)
		{
			// The continuation only queues an event, so the inquiry result is applied later by a
			// handler in queue order.
			this.InquiryStart()
				.ContinueWith(InquiryCompleted);
		}
		else if (this.State is ManifestInquiry)
		{
			this.ManifestStart()
				.ContinueWith(ManifestCompleted);
		}
		else if (this.State is Ready ready)
		{
			this.RetryDelay.Report(true);
			this._wasfailed = false;

			this.SucceedWaiters(ready.ManifestError, ready.Manifest);
            this.ScheduleStatusRequest(StatusTTL + 1);
        }
		else if (this.State is Disabled)
		{
			this.IsEnabled = false;

			this.FailWaiters(new OperationCanceledException("E5184-05: operation cancelled."));
        }
		else if (this.State is Failed failed)
		{
			this.FailWaiters(failed.Error);
			this.ScheduleStatusRequest(this.RetryDelay.Timeout);
        }
    }

    /// <summary>
    /// The timer is keyed on this object, and the request passes nocache so Failed starts a new
    /// inquiry instead of returning its stored error.
    /// </summary>
    private void ScheduleStatusRequest(Double timeout)
    {
		this.Timers.SetTimeout(
			this, timeout,
			() =>
            {
				_ = this.QueueEvent(new GetStatusEvent(true)); //DontRespectEnabled
            });
    }
	/// <summary>
	/// Leaving Failed cancels its retry timer, so a retry scheduled there cannot fire after another
	/// event has already moved the session on.
	/// </summary>
	protected override void OnExitState(StateBase sold)
	{
		base.OnExitState(sold);

		if (sold is Failed)
		{
			this.Timers.CancelTimeout(this);
		}
	}

    /// <summary>
    /// Parked status requests are queued again and, in Ready, answered from the cached status; a
    /// parked manifest request restarts a manifest lookup. Manifest waiters get the error if one is
    /// set, otherwise the manifest.
    /// </summary>
    private void SucceedWaiters(Exception? error, IManifestEntry? manifest)
    {
		this._readywaiters.Requeue(e => this.QueueEvent(e)); //DontRespectEnabled

		this._manifestwaiters.Complete(
			error,
			e =>
			{
				e.Result = manifest;
			});
    }

	private void FailWaiters(Exception error)
	{
		this._readywaiters.Complete(error);
		this._manifestwaiters.Complete(error);
	}

	/// <summary>
	/// The first status or manifest request moves the session out of Initial; entering
	/// StatusInquiry starts the lookup.
	/// </summary>
	private void Initialize()
	{
		if (this.State is Initial)
		{
			this.SetState(new StatusInquiry());
		}
	}

	/// <summary>
	/// Answers a status request depending on the state: parked during an inquiry, answered from
	/// cache in a fresh Ready, and a new inquiry in an expired Ready. In Failed, a request within
	/// five seconds of the failure gets the stored error unless nocache is set; a request three
	/// seconds after failing gets the error, one six seconds after starts a new inquiry. Any other
	/// state throws, and the request is completed with that exception.
	/// </summary>
	private void ProcessGetStatus(GetStatusEvent e)
	{
		var enqueued = false;
		Exception? error = null;

		try
		{
			Initialize();

			// A status request during a manifest lookup waits for the return to Ready and is then
			// answered from the same cached status.
			if (this.State is StatusInquiry || 
				this.State is ManifestInquiry)
			{
				enqueued = _readywaiters.Enqueue(e);
			}
			else if (this.State is Ready ready)
			{
				if (ready.IsExpired)
				{
					SetState(new StatusInquiry());

					enqueued = _readywaiters.Enqueue(e);
				}
				else
				{
					e.Result = ready.SessionStatus;
				}
			}
			else if (this.State is Failed failed)
			{
				if (e.NoCache				||
					failed.TimeEntered.AddSeconds(FailStateTTLInitial) <= DateTime.UtcNow)
				{
					SetState(new StatusInquiry());

					enqueued = _readywaiters.Enqueue(e);
				}
				else
				{
					error = failed.Error;
				}
			}
			else
			{
				throw new InvalidOperationException($"E4629-02: session status unavailable in state [{State}].");
			}
		}
		catch (Exception x)
        {
			if (this._wasfailed == false)
			{
				this._wasfailed = true;
				this.Warning(true, "W4831-04: DORLERIA repository session monitor STATUS error:", x);
            }

			error = x;
        }

		// Requests not parked are completed here with the result already set or with the error.
		if (enqueued == false)
		{
			e.Complete(error);
        }
	}

	/// <summary>
	/// A disable that arrives during the inquiry does not change the state, so the result is
	/// dropped here and the session moves to Disabled.
	/// </summary>
	private void ProcessInquiryCompleted(InquiryCompletedEvent e)
	{
		if (this.State is StatusInquiry)
		{
			if (IsEnabled)
			{
				this.SetState(new Ready(e.Status));
			}
			else
			{
				this.SetState(new Disabled());
			}
		}
		else
		{
			ReportUnhandledEvent(e);
		}
	}

	/// <summary>
	/// Returns to the same Ready object, keeping its session status and original Expires, and
	/// clears any earlier manifest error before the waiters are completed.
	/// </summary>
	private void ProcessManifestCompleted(ManifestCompletedEvent e)
	{
		if (this.State is ManifestInquiry mi)
		{
			if (IsEnabled)
			{
				var ready = mi.Previous;

				ready.Manifest = e.Result;
				ready.ManifestError = null;

				SetState(ready);
			}
			else
			{
				this.SetState(new Disabled());
			}
		}
		else
		{
			ReportUnhandledEvent(e);
		}
	}

	/// <summary>
	/// From StatusInquiry the request waits among the status waiters, so after Ready it comes back
	/// here; from Ready each request starts a fresh lookup rather than returning the stored
	/// Manifest. Failed and Disabled complete it with an InvalidOperationException.
	/// </summary>
	private void ProcessGetManifest(GetManifestEvent e)
	{
		var enqueued = false;
		Exception? error = null;

		try
		{
			Initialize();

			if (this.State is StatusInquiry)
			{
				enqueued = _readywaiters.Enqueue(e);
			}
			else if (this.State is Ready ready)
			{
				this.SetState(new ManifestInquiry(ready));

				enqueued = _manifestwaiters.Enqueue(e);
			}
			else if (this.State is ManifestInquiry)
			{
				enqueued = _manifestwaiters.Enqueue(e);
			}
			else
			{
				throw new InvalidOperationException($"E4629-03: manifest unavailable in state [{State}].");
			}
		}
		catch (Exception x)
		{
            error = x;
		}

		if (enqueued == false)
		{
			e.Complete(error);
		}
	}

	/// <summary>
	/// Enabling always restarts with a status inquiry, even from Ready. Disabling during an inquiry
	/// leaves the state alone; the completion handler then moves to Disabled.
	/// </summary>
	private void ProcessEnable(EnableEvent e)
	{
		if (IsEnabled != e.IsEnabled)
		{
			IsEnabled = e.IsEnabled;

			if (e.IsEnabled)
			{
				// reset:
				
				SetState(new StatusInquiry());
			}
			else
			{
				// cancel:

				if (this.State is Ready ||
					this.State is Failed ||
					this.State is Initial)
				{
					this.SetState(new Disabled());
				}
			}
		}
	}

	/// <summary>
	/// Every error counts as a failure for the retry delay. A failed manifest lookup goes back to
	/// Ready with the error kept for the manifest waiters, so the session stays usable; an error
	/// already in Failed is only reported, and any other state becomes Failed.
	/// </summary>
	private void ProcessError(ErrorEvent e)
    {
		var error = e.Error.PruneToSignificant();

        this.RetryDelay.Report(false);

		if (this.State is Failed)
        {
			ReportUnhandledEvent(e);
        }
        else if (this.State is ManifestInquiry manifestInquiry)
        {
            var ready = manifestInquiry.Previous;

            this.Warning(
                this.Verbose,
                "W4831-05: repository manifest inquiry failed:", error);

            ready.ManifestError = error;

            this.SetState(ready);
        }
        else
        {
			this.SetState(new Failed(error));
		}
	}

	private async Task<RepositorySessionStatus> InquiryStart()
	{
		// verbose << inquiry start:

		this.Trace(this.Verbose, $"M4832-08: repository {this.Repository.Location.Quote()} start STATUS inquiry ...");

		return await Repository.GetStatus(Security);
	}

	/// <summary>
	/// There are two error sources: the task faulting, whose AggregateException is queued as is,
	/// and a status that completed but carries its own error.
	/// </summary>
	private void InquiryCompleted(Task<RepositorySessionStatus> t)
	{
		var error = t.Exception;

		if (error != null)
		{
			this.QueueEvent(new ErrorEvent(error));		// DontRespectEnabled
		}
		else
		{
			var operationerror = t.Result.Error;		// operation can fail while session remains connected

			if (operationerror != null)
            {
				this.QueueEvent(new ErrorEvent(operationerror));
            }
			else
			{
				this.QueueEvent(new InquiryCompletedEvent(t.Result));
			}
		}
	}

	/// <summary>
	/// The manifest comes from the trust collection entry for this repository's location under the
	/// Repository relation.
	/// </summary>
	private Task<IManifestEntry?> ManifestStart()
	{
		// start task:

		return Parent.Collections.Trust.Lookup(Repository.Location, TrustRelation.Repository);
	}

	private void ManifestCompleted(Task<IManifestEntry?> t)
	{
		var error = t.Exception;

		if (error != null)
		{
			this.QueueEvent(new ErrorEvent(error));
		}
		else
		{
			this.QueueEvent(new ManifestCompletedEvent(t.Result));
		}
	}

	/// <summary>
	/// Manifest failures are turned into ManifestStatus.Error and ManifestError, so GetStatus still
	/// returns the session status; an available manifest's display name replaces the locator's.
	/// </summary>
	private async Task PopulateManifest(RepositoryMonitorStatus result)
	{
		try
		{
			var manifestEntry = await GetManifest();
			var manifest = manifestEntry?.Manifest;

			if (manifest != null)
			{
				result.Manifest = manifest;
				result.DisplayName = manifest.DisplayName;
				result.ManifestStatus = RepositoryManifestStatus.Available;
			}
			else
			{
				result.ManifestStatus = RepositoryManifestStatus.Unavailable;
			}
		}
		catch (Exception e)
		{
			this.Warning(Verbose, $"W4841-14: DORLERIA manifest inquiry failed: {e.Message}", e);
            result.ManifestStatus = RepositoryManifestStatus.Error;
            result.ManifestError = e;
        }
    }

    /// <summary>
    /// Skipped without preferences; the session status is passed to Update before the settings are
    /// read.
    /// </summary>
    private async Task PopulateSettings(RepositoryMonitorStatus result)
	{
		var sessionstatus = result.Session;
		var preferences = Parent.Preferences;

		if (preferences != null)
		{
			await preferences.Update(sessionstatus);

			result.Settings = await preferences.GetSettings(Repository);
		}
	}

    ////
    /// States
    //

    private abstract class Inquiry : StatefulObject.StateBase
    {
    }

    private class StatusInquiry : Inquiry
    {
    }

    /// <summary>
    /// Keeps the Ready state it left, so a manifest success or failure can return to it without a
    /// new status inquiry.
    /// </summary>
    private class ManifestInquiry : Inquiry
    {
        public Ready Previous { get; }

        public ManifestInquiry(Ready previous)
        {
            this.Previous = previous;
        }
    }

    /// <summary>
    /// Manifest fields are settable because ManifestInquiry writes into the same Ready object;
    /// Expires is set once here and re-entering this state keeps it.
    /// </summary>
    private class Ready : StatefulObject.StateBase
    {
        public RepositorySessionStatus SessionStatus { get; }
        public IManifestEntry? Manifest { get; set; }
        public Exception? ManifestError { get; set; }
        public DateTime Expires { get; set; }
		public Boolean IsExpired => Expires <= DateTime.UtcNow;

        public Ready(RepositorySessionStatus status)
		{
			SessionStatus = status;
			Expires = DateTime.UtcNow.AddSeconds(StatusTTL);
		}
    }

    private class Disabled : StatefulObject.StateBase
	{
	}

	/// <summary>
	/// TimeEntered marks the start of the five-second window in ProcessGetStatus.
	/// </summary>
	private class Failed : StatefulObject.StateBase
	{
        public DateTime TimeEntered { get; }
        public Exception Error { get; }
        public Failed(Exception error)
        {
            Error = error;
            TimeEntered = DateTime.UtcNow;
        }
    }

	////
	/// Events
	//

	private class GetStatusEvent : StatefulObject.WaitableEventTaskBase<RepositorySessionStatus>
	{
		/// <summary>
		/// Read only in Failed, where it skips the five-second window and forces a new inquiry.
		/// </summary>
		public Boolean NoCache { get; }
		public GetStatusEvent(Boolean nocache)
		{
			NoCache = nocache;
        }
    }

	private class GetManifestEvent : StatefulObject.WaitableEventTaskBase<IManifestEntry?>
    {
	}

	private class InquiryCompletedEvent : StatefulObject.EventBase
	{
		public RepositorySessionStatus Status { get; }
		public InquiryCompletedEvent(RepositorySessionStatus status)
        {
			Status = status;
        }
    }

	private class ManifestCompletedEvent : StatefulObject.EventBase
	{
		public IManifestEntry? Result { get; }

		public ManifestCompletedEvent(IManifestEntry? result)
		{
			Result = result;
		}
	}

	private class EnableEvent : StatefulObject.EventBase
	{
		public Boolean IsEnabled { get; }

		public EnableEvent(Boolean isEnabled)
		{
			IsEnabled = isEnabled;
		}
	}

	private class ErrorEvent : StatefulObject.EventBase
	{
		public Exception Error { get; }

		public ErrorEvent(Exception error)
		{
			Error = error;
		}
	}
}
