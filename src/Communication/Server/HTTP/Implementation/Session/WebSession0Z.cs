/*
 * Completes the web session. It fixes the 32-byte identifier and a per-process sequence number,
 * exposes the session through its browser, network, service and manager interfaces, and turns
 * public calls into events on the session queue. Loading runs in order: PrepareForLoad moves an
 * initial session to load-pending, SessionAdded then reads the $manifest item, and the manifest or
 * its absence moves the session to ready. A blank session becomes ready once its first item change
 * triggers a successful persist.
 */
using Common;
using Communication.Interfaces;
using Security;
using Security.Interfaces.Authentication;

namespace Communication.Server.HTTP.Implementation.Session;

public abstract class WebSession0Z : WebSession07Synchronization,
    IWebBrowserSession,
    INetworkSession,
    IServiceProvider,
    IAuthenticationSite,
    IWebBrowserSessionToManager
{
    /// <summary>
    /// Shared by all instances; Interlocked gives each session a distinct sequence number even when
    /// sessions are created concurrently.
    /// </summary>
    private static int _sequencecounter;
    private readonly int _sequence;
    private readonly byte[] _sessionid;

    private readonly object _lockobj = new();

    // cached in ProcessManifest.
    private SessionManifest? _manifest;
	
    public int RefreshSessionTrigger = 600;

    public bool ExpirationChanged { get; set; }
    public override string ID
    {
        get
        {
            return _sessionid.ToBase32();
        }
    }
    public bool IsActive
    {
        get
        {
            return State is IIdleSessionState;
        }
    }
    public bool IsPairing
    {
        get
        {
            return State is PairingSessionState;
        }
    }
    public override byte[] SessionIdentifier
    {
        get
        {
            // A copy is returned so callers cannot alter the stored identifier; the setter always
            // throws.
            return _sessionid.CloneBuffer();
        }
        set
        {
            throw new NotSupportedException();
        }
    }
    protected override int Sequence
    {
        get
        {
            return _sequence;
        }
    }
    protected override IWebBrowserSession Session
    {
        get
        {
            return this;
        }
    }
    public virtual string? PairingInitiatorUPN
    {
        get
        {
            return null;
        }
    }
    public override object? PhysicalAddress
    {
        get
        {
            return this.Manifest?.ClientAddress;
        }
    }
    public sealed override SessionManifest? Manifest
    {
        get
        {
            return _manifest;
        }
    }

    public event EventHandler? StateChanged;

    protected WebSession0Z(IWebSessionManager manager, byte[] id) :
        base(manager)
    {
        // Null or any length other than 32 bytes is rejected before any handler is registered.
        if (id == null || id.Length != 32)
        {
            throw new ArgumentException("E2860-01: WEB session session identifier bytes were not accepted.");
        }

        _sequence = Interlocked.Increment(ref _sequencecounter);
        _sessionid = id;
        this.AddHandler(new Action<AddedToManagerEvent>(ProcessAddedToManager));
        this.AddHandler(new Action<PrepareForLoadEvent>(ProcessPrepareForLoad));
        this.AddHandler(new Action<AttachEvent>(this.ProcessAttach));
        this.AddHandler(new Action<ManifestEvent>(this.ProcessManifest));
        this.AddHandler(new Action<PersistSessionEvent>(this.ProcessPersistSession));

        Trace("ctor.");
    }

    protected void Trace(string format, params object[] args)
    {
        if (ClassTrace.IsTraceEnabled(typeof(WebSessionTraceFlag)))
        {
            Log.Debug("[" + this + "] " + format, args);
        }
    }

    public virtual void Upgrade(string upn, object autharg)
    {
        // Blocks until the upgrade event completes, which for an accepted upgrade happens only
        // when the session next becomes idle.
        this.QueueEvent(new UpgradeEvent(upn, autharg)).WaitAndValidate();
    }

    public virtual void Downgrade()
    {
        this.QueueEvent(new DowngradeEvent()).Wait().ValidateSuccess();
    }

    public HostProfile? Host { get; set; }

    public string? LocalUPN { get; protected set; }

    public ISecurityPrincipal? ClientIdentity
    {
        get
        {
            return this.Principal;
        }
    }

    public string? LocalAlias { get; protected set; }

    public string? ExpirationStatus
    {
        get
        {
            return null;
        }
    }

    public virtual void Attach(object service)
    {
        // A manifest goes to the manifest handler. Any other service goes to OnAttachService,
        // which rejects it unless a subclass overrides it.
        if (service is SessionManifest manifest)
        {
            this.QueueEvent(new ManifestEvent(manifest));
        }
        else
        {
            this.QueueEvent(new AttachEvent(service));
        }
    }

    public virtual void ReportPersisted(SessionManifest manifest)
    {
    }

    void IWebBrowserSessionToManager.SessionAdded()
    {
        this.QueueEvent(new AddedToManagerEvent());
    }

    bool IWebBrowserSessionToManager.SessionExpired()
    {
        this.QueueEvent(new ExpiredEvent());
        // Only queues the expiry; the result is always false.
        return false;
    }

    void IWebBrowserSessionToManager.PrepareForLoad()
    {
        this.QueueEvent(new PrepareForLoadEvent());
    }

    void IWebBrowserSessionToManager.Unload()
    {
        this.QueueEvent(new UnloadEvent());
    }

    public void SetBlank()
    {
        SetState(new BlankSessionState());
    }

    public void Synchronize(Action action, Action? completion = null)
    {
        var evt = new SynchronizeEvent(action);
        // With a completion, the caller is notified through the event and does not wait; without
        // one, the call blocks until the queued action has run.
        if (completion is { })
        {
            evt.OnComplete += (_, _) => completion();
        }
        evt = this.QueueEvent(evt);

        if (completion is null)
        {
            evt.WaitAndValidate();
        }
    }

    protected override void OnTriggerStateChanged()
    {
        // Handlers receive null event args.
        this.StateChanged?.Invoke(this, null!);
    }

    protected override object? LoadItem(string key)
    {
        return this.Manager.LoadItem(this, key);
    }

    protected override void PersistItem(string key, object? item)
    {
        this.Manager.PersistItem(this, key, item);
    }

    // Note that _manifest will generally be null when this is called.
    private void ProcessAddedToManager(AddedToManagerEvent e)
    {
        // Loading starts only after PrepareForLoad has moved the session to load-pending;
        // otherwise joining the manager loads nothing.
        if (State is LoadPendingSessionState)
        {
            LoadSessionManifest();
        }
    }

    private void ProcessManifest(ManifestEvent e)
    {
        // The manifest is cached only in a state that accepts one. Any other state reports the
        // event as unhandled, yet a load-pending or manifest-not-found session still moves to
        // ready.
        if (State is AcceptManifestSessionState)
        {
            _manifest = e.Manifest;
        }
        else
        {
            ReportUnhandledEvent(e);
        }

        if (this.State is LoadPendingSessionState)
        {
            SetState(new ReadySessionState());
        }
        else if (this.State is ManifestNotFoundSessionState)
        {
            SetState(new ReadySessionState());
        }
    }

    private void ProcessPrepareForLoad(PrepareForLoadEvent e)
    {
        if (State is InitialSessionState)
        {
            SetState(new LoadPendingSessionState());
        }
    }

    private void ProcessAttach(AttachEvent e)
    {
        OnAttachService(e.Service);
    }

    private void ProcessPersistSession(PersistSessionEvent e)
    {
        // Only a blank session is persisted here. Persisting moves it to ready, so later item
        // changes do not persist the whole session again. A failure is queued as a
        // PersistErrorEvent instead of leaving the handler.
        if (this.State is BlankSessionState)
        {
            try
            {
                this.Manager.Persist(this);
                SetState(new ReadySessionState());
            }
            catch (Exception x)
            {
                QueueEvent(new PersistErrorEvent(x));
            }
        }
    }

    private void LoadSessionManifest()
    {
        var item = Manager.LoadItem(this, "$manifest");
        // A stored value of any type other than SessionManifest is an error. A missing one marks
        // the session manifest-not-found, a state ProcessUpgrade still accepts.
        if (item is SessionManifest or null)
        {
            var manifest = item as SessionManifest;
            if (manifest == null)
            {
                SetState(new ManifestNotFoundSessionState());
            }
            else
            {
                // The found manifest is applied through a queued ManifestEvent, so it passes the
                // state check in ProcessManifest.
                this.QueueEvent(new ManifestEvent(manifest));
            }
        }
        else
        {
            throw new ArgumentException("E2625-05: WEB session expected manifest, got [" + item + "].");
        }
    }

    protected virtual void OnAttachService(object service)
    {
        throw new NotSupportedException("E2625-03: WEB session [" + this + "] cannot attach [" + service + "].");
    }
}
