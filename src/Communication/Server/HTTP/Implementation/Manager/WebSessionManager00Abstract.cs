/*
 * Defines the base of a layered web-session manager: abstract hooks for the lookup, add, expire
 * and remove events that derived layers handle, the event and state classes those events travel
 * in, and logging helpers, most gated by per-category trace flags. The explicit
 * IWebSessionManagerToSession members let a session ask its manager to schedule or report its
 * expiry by forwarding to the protected abstract methods, so derived layers supply the behaviour.
 * Persistence and session-authentication-data hooks either do nothing, return null or throw unless
 * a derived manager overrides them.
 */
using Security;
using Common;
using Communication.Diagnostics;
using Communication.Interfaces;
using Communication.Server.Authentication;
using Communication.Server.HTTP.Abstract;
using Communication.Server.HTTP.Messages;
using Security.Interfaces.Authentication;
using Security.Interfaces.Passwords;

namespace Communication.Server.HTTP.Implementation.Manager;

public abstract class WebSessionManager00Abstract: IWebSessionManagerToSession
{
    protected abstract TimerScheduler Scheduler { get; }
    public abstract double SessionIdleTimeout { get; set; }
    public abstract ISecurityPrincipal GetClientIdentity (object argument);

    protected abstract void ProcessLookup (LookupEvent e);
    protected abstract void ProcessSessionAdd (SessionAddEvent e);
    protected abstract void ProcessSessionExpired (SessionExpiredEvent e);
    protected abstract void ProcessSessionRemove (SessionRemoveEvent e);
    protected abstract IWebBrowserSession CreateSession (byte[] id);
    protected abstract void ScheduleExpiration (IWebBrowserSession session);
    protected abstract void ReportExpired (IWebBrowserSession session);
    
    /// <summary>
    /// Looked up through ObjectFactory on each read; this class keeps no reference to the
    /// serializer.
    /// </summary>
    protected ISessionDataSerializer SessionDataSerializer { get { return ObjectFactory.GetService<ISessionDataSerializer>(); } }
    
    /// <summary>
    /// False here; the persist hooks below do nothing, return null or throw unless a derived class
    /// overrides them.
    /// </summary>
    protected virtual bool IsPersistSupported { get { return false; } }

    /// <summary>
    /// Read from WebSessionSettings on each access; the timer layer copies it once into its own
    /// idle timeout at construction.
    /// </summary>
    public double DefaultSessionTimeout => WebSessionSettings.DefaultSessionTimeout;
    
    /// <summary>
    /// Each trace property asks ClassTrace on every read; no flag value is cached in this class.
    /// </summary>
    protected virtual bool Verbose => ClassTrace.IsTraceEnabled(typeof(WebSessionLifeCycleTraceFlag));
    protected virtual bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(WebSessionEventsTraceFlag));
    protected virtual bool ShowState => ClassTrace.IsTraceEnabled(typeof(WebSessionStateTraceFlag));
    protected virtual bool ShowAuthentication => ClassTrace.IsTraceEnabled(typeof(WebSessionAuthenticationTraceFlag));
    protected virtual bool ShowIO => ClassTrace.IsTraceEnabled(typeof(WebSessionIOTraceFlag));
    protected virtual bool ShowDatabase => ClassTrace.IsTraceEnabled(typeof(WebSessionDatabaseTraceFlag));

    /// <summary>
    /// Pads the runtime type name to 30 characters so lines from different manager layers line up;
    /// nothing is written unless lifecycle tracing (Verbose) is on.
    /// </summary>
    protected virtual void Trace (string format, params object[] args)
    {
        if(Verbose)
            Log.Debug("[" + GetType().Name.PadRight(30) + "] " + format, args);
    }

    /// <summary>
    /// The message goes in as an argument to a "{0}" format, so braces inside the text are not read
    /// as placeholders.
    /// </summary>
    protected void Warning (string message)
    {
        Log.Warning("{0}", message);
    }

    protected void TraceAuthentication (string message)
    {
        if(ShowAuthentication)
            Log.Debug("[{0,-30}] {1}", this, message);
    }

    /// <summary>
    /// Not gated by any trace flag, so cache add and unload messages are always passed to
    /// Log.Forward.
    /// </summary>
    protected void TraceSessionCache (string message)
    {
        Log.Forward("{0}", message);
    }

    public override string ToString() { return GetType().Name; }

    /// <summary>
    /// Dispose pattern: derived layers put their cleanup in Dispose(bool), and the runtime is told
    /// not to run a finalizer for this object.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose (bool disposing)
    { }

    void IWebSessionManagerToSession.ScheduleExpiration (IWebBrowserSession session)
    {
        ScheduleExpiration(session);
    }

    void IWebSessionManagerToSession.ReportExpired (IWebBrowserSession session)
    {
        ReportExpired(session);
    }

    /// <summary>
    /// Called by the cache layer when a looked-up key is not in memory; returning null means the
    /// session cannot be loaded, and the lookup result stays null.
    /// </summary>
    protected virtual IWebBrowserSession CreateForLoad (byte[] id)
    {
        return null;
    }

    /// <summary>
    /// Reached from GetClientIdentity when the argument is SessionAuthenticationData; without an
    /// override the exception propagates and the whole identity lookup fails.
    /// </summary>
    protected virtual ISecurityPrincipal ValidateSessionAuthenticationData (SessionAuthenticationData sad)
    {
        throw new NotSupportedException("E2195-20: [" + this + "] does not support SAD, override [ValidateSessionAuthenticationData].");
    }

    protected virtual void OnPersistItem (IWebBrowserSession session, string key, object value)
    {
        /* Do nothing, persisting not supported. */
    }

    protected virtual object OnPersistLookup (IWebBrowserSession session, string key)
    {
        return null;
    }

    protected virtual void OnSessionAdded (IWebBrowserSession session)
    { }

    protected virtual void OnSessionRemoved (IWebBrowserSession session)
    { }

    /// <summary>
    /// Request/response form of persistence; both overloads throw unless a derived manager
    /// overrides them.
    /// </summary>
    protected virtual SessionManagerWriteResponse OnPersistWrite (SessionManagerWriteRequest request)
    {
        throw new InvalidOperationException("E2395-13: session manager [" + this + "] method [OnPersistWrite] not supported.");
    }

    protected virtual SessionManagerLookupResponse OnPersistLookup (SessionManagerLookupRequest request)
    {
        throw new InvalidOperationException("E2395-14: session manager [" + this + "] method [OnPersistLookup] not supported.");
    }

    /// <summary>
    /// ToString returns the concrete class name, which the state machine's debug lines print.
    /// </summary>
    protected abstract class StateBase
    {
        public override string ToString() { return GetType().Name; }
    }

    /// <summary>
    /// Starting state handed to the state machine when WebSessionManager01State is constructed.
    /// </summary>
    protected class Initial: StateBase
    { }

    protected abstract class EventBase
    {
        public override string ToString() { return GetType().Name; }
    }

    /// <summary>
    /// Events a caller can wait on: the handler fills any result field and then calls Complete with
    /// the error, or null.
    /// </summary>
    protected abstract class WaitableEventBase: WaitableEvent
    {
        public override string ToString() { return GetType().Name; }
    }

    /// <summary>
    /// Result is null when the key is neither cached nor loadable through CreateForLoad.
    /// </summary>
    protected class LookupEvent: WaitableEventBase
    {
        public readonly byte[] SessionKey;
        public IWebBrowserSession Result;

        public LookupEvent (byte[] sessionkey)
        {
            SessionKey = sessionkey;
        }
    }

    /// <summary>
    /// Result can differ from Session: if another object with the same identifier is already
    /// cached, Result is that existing object.
    /// </summary>
    protected class SessionAddEvent: WaitableEventBase
    {
        public readonly IWebBrowserSession Session;
        public IWebBrowserSession Result;

        public SessionAddEvent (IWebBrowserSession session)
        {
            Session = session;
        }
    }

    /// <summary>
    /// Queued by the idle timer and processed without completion, so no caller waits on it.
    /// </summary>
    protected class SessionExpiredEvent: EventBase
    {
        public readonly IWebBrowserSession Session;

        public SessionExpiredEvent (IWebBrowserSession session)
        {
            Session = session;
        }
    }

    protected class SessionRemoveEvent: EventBase
    {
        public readonly IWebBrowserSession Session;

        public SessionRemoveEvent (IWebBrowserSession session)
        {
            Session = session;
        }

        /// <summary>
        /// Appends the session so event traces show which session is being removed.
        /// </summary>
        public override string ToString() { return base.ToString() + "(" + Session + ")"; }
    }
}
