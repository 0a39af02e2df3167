/*
 * Drives the authentication upgrade of a web session as a small state machine on the session's
 * event queue. An UpgradeEvent moves the session to the upgrade state and runs
 * InstallAuthentication on a separate task. That task validates the credential, builds the session
 * authentication data and queues an UpgradeCompleteEvent, which sets the resulting state. Callers
 * of the upgrade stay parked in a waiter queue until the session becomes idle, and get an error
 * unless it ended authenticated. Leaving an authenticated state outside manager shutdown clears
 * the session items.
 */
using Common;
using Communication.Interfaces;
using Security;

namespace Communication.Server.HTTP.Implementation.Session;

public abstract class WebSession04Authentication : WebSession03LifeCycle
{
    /// <summary>
    /// Parked upgrade events. ProcessUpgradeComplete releases them together on failure, and
    /// OnSessionIdle releases them otherwise.
    /// </summary>
    private readonly WaitableEventQueue<UpgradeEvent> _upgradewaiters;

    public sealed override object Authentication
    {
        get {
            // When no explicit authentication object is held, the SAD of the current authenticated
            // state is used; any other state yields null.
            return _authentication ?? (State as AuthenticatedSessionState)?.SAD;
        }
    }
    public sealed override string UPN {
        get {
            return GetAuthenticatedName();
        }
    }
    public sealed override ISecurityPrincipal HostIdentity
    {
        get
        {
            return _hostidentity;
        }
    }

    private ISecurityPrincipal _hostidentity;
    private object _authentication;

    /// <summary>
    /// Errors from the current upgrade attempt. Each ProcessUpgrade clears them first, and
    /// OnSessionIdle attaches them to the exception it hands to waiters.
    /// </summary>
    private readonly List<Exception> _upgraderrors = [];

    public WebSession04Authentication(IWebSessionManager manager)
        : base(manager)
    {
        _upgradewaiters = new();

        AddHandler<UpgradeEvent>(ProcessUpgrade);
        AddHandler<DowngradeEvent>(ProcessDowngrade);
        AddHandler<UpgradeCompleteEvent>(ProcessUpgradeComplete);
    }

    protected override object GetServiceOverride(Type stype)
    {
        // After the base lookup gives nothing, the authentication object answers any requested
        // type its runtime type is assignable to. For example, a request for an interface the
        // credential implements returns the credential itself.
        return base.GetServiceOverride(stype) ?? (this.Authentication is { } authentication && stype.IsAssignableFrom(authentication.GetType()) ? authentication : null);
    }

    protected sealed override void ProcessUpgrade(UpgradeEvent e)
    {
        Exception? exception = null;
        var pending = false;
        _upgraderrors.Clear();

        try
        {
            if (State is AuthenticatedSessionState)
            {
                Log.Restraint("R2270-09: TODO: is compatible credential [{0}] <---> [{1}], downgraded?", this.Authentication, e.Authentication);
                SetState(new ReadySessionState());
            }
            if (State is BlankSessionState)
            {
                SetState(new ReadySessionState());
            }

            if (State is ReadySessionState || State is ManifestNotFoundSessionState)
            {
                SetState(new UpgradeSessionState());
                // The install runs on its own task, not inside this handler; its result comes back
                // only through the UpgradeCompleteEvent it queues.
                new Task(() =>
                {
                    InstallAuthentication(e.Authentication);
                }).Start();
            }

            // Reached both for a fresh upgrade and for one requested while another is already
            // running. The event is parked instead of completed, so its caller waits for the
            // shared outcome.
            if (State is UpgradeSessionState)
            {
                _upgradewaiters.Enqueue(e);
                pending = true;
            }
            else if (State is AuthenticatedSessionState)
            {
                throw new InvalidOperationException("E2164-12: WEB session already authenticated.");
            }
            else
            {
                throw new InvalidOperationException("E2164-13: WEB session [" + this + "] cannot upgrade in [" + this.State + "].");
            }
        }
        catch (Exception x)
        {
            exception = x;
            _upgraderrors.Add(exception);
        }

        // Parked events must not be completed here; every other path, including each thrown error,
        // completes the event at once.
        if (!pending)
        {
            e.Complete(exception);
        }
    }

    /// <summary>
    /// Acts only while an upgrade is running. A failure returns to ready and releases every parked
    /// waiter with the install error; success moves to the identified state holding the new SAD.
    /// </summary>
    protected override void ProcessUpgradeComplete(UpgradeCompleteEvent e)
    {
        if (State is UpgradeSessionState usstate)
        {
            if (e.Error != null)
            {
                SetState(new ReadySessionState());

                _upgradewaiters.Complete(e.Error, null);
            }
            else
            {
                SetState(new IdentifiedSessionState(e.SAD));
            }
        }
        else
        {
            ReportUnhandledEvent(e);
        }
    }
    
    /// <summary>
    /// An authenticated session goes back to ready, which also triggers the item cleanup in
    /// OnStateChanged. A ready session counts as already downgraded, and any other state completes
    /// the event with an error.
    /// </summary>
    protected override void ProcessDowngrade(DowngradeEvent e)
    {
        Exception? exception = null;
        try
        {
            if (State is AuthenticatedSessionState)
            {
                SetState(new ReadySessionState());
            }
            else if (!(State is ReadySessionState)) {
                throw new InvalidOperationException("E2196-21: downgrade request was not processed in state [" + this.State + "].");
            }
        }
        catch (Exception x)
        {
            exception = x;
        }
        e.Complete(exception);
    }

    /// <summary>
    /// An error during an upgrade is logged and sends the session back to ready instead of taking
    /// the base error handling.
    /// </summary>
    protected override void ProcessError(ErrorEvent e)
    {
        if (State is UpgradeSessionState)
        {
            Log.Warning("E2161-46: session [{0}] error in state [{1}]:\n{2}", this, State, e.Error.ToSummaryString());
            SetState(new ReadySessionState());

        }
        else
        {
            base.ProcessError(e);
        }
    }

    /// <summary>
    /// Called from the task started by ProcessUpgrade. It unwraps a WebAuthenticationProcedure to
    /// its value and validates it. When the result carries context credentials, the interactor
    /// becomes the delegate and the local principal the host identity. The SAD built from it is
    /// stored as the $authentication item. Success and failure both end by queueing one
    /// UpgradeCompleteEvent, so the upgrade always receives a result; on failure that event carries
    /// a null SAD and a wrapped ApplicationException.
    /// </summary>
    private void InstallAuthentication(object authentication)
    {
        SessionAuthenticationData? sad = null;
        ISecurityPrincipal? impersonate = null;
        Exception? error = null;
        string message;

        try
        {
            if (authentication is WebAuthenticationProcedure session)
            {
                authentication = session.Value;
            }

            Trace("validating authentication ...");
            authentication = ValidateAuthentication(authentication);

            Trace("validating remote ...");
            if (authentication is Security.Interfaces.Authentication.IAuthenticationContextCredentials ctx)
            {
                var remote = ctx.Remote;
                impersonate = ctx.Interactor;
                _hostidentity = ctx.Local;
            }

            sad = Server.Authentication.SessionAuthenticationDataFactory.CreateFrom(authentication);
            SetItem("$authentication", sad);

            message = "session " + this.SessionIdentifier.To7String() + " authenticated " + sad.UPN.Quote();
            if (sad.KeyID != null)
            {
                message += " key " + sad.KeyID.To7String();
            }
            if (impersonate != null)
            {
                message += " delegate " + impersonate.Name.Quote();
            }
            message += ".";
            Status("M2195-21: " + message);
        }
        catch (Exception x)
        {
            message = "WEB session " + this.SessionIdentifier.To7String() + " was unable to install authentication [" + authentication + "]";
            Warning("W2195-03: " + message + ":\n" + x.ToSummaryString(), x);

            error = new ApplicationException(message + ".", x);
        }
        this.QueueEvent(new UpgradeCompleteEvent(sad, error));
    }

    protected override void OnStateChanged(SessionState? sold)
    {
        base.OnStateChanged(sold);

        if (State is IIdleSessionState)
        {
            OnSessionIdle();
        }

        // Items are kept when the session leaves authentication because the manager is shutting
        // down.
        if (sold is AuthenticatedSessionState asold && !this.Manager.IsShutdownInProgress)
        {
            OnDowngrade();
        }
    }

    private void OnSessionIdle()
    {
        // Waiters succeed only if the session is authenticated when it becomes idle. Otherwise
        // they get every error collected since the last upgrade began, possibly none.
        var ex = State is AuthenticatedSessionState ? null :
            new WebSessionAuthenticationException("E2195-17: web session upgrade unsuccessful.", _upgraderrors.ToArray());

        _upgradewaiters.Complete(ex, null);
    }

    private void OnDowngrade()
    {
        _authentication = null;
        // The selector accepts every item, so a downgrade removes all session items, including the
        // $authentication entry.
        this.RemoveItems(ShouldBeRemovedOnDowngrade);
    }

    private bool ShouldBeRemovedOnDowngrade(object arg)
    {
        return true;
    }

    private string? GetAuthenticatedName()
    {
        if (State is AuthenticatedSessionState state)
        {
            return state.SAD.UPN;
        }
        return null;
    }
}
