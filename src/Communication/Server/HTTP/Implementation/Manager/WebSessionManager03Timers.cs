/*
 * Adds idle expiry: the manager owns a TimerScheduler and its own idle timeout, first set to
 * DefaultSessionTimeout. Scheduling sets a per-session timeout whose callback queues a
 * SessionExpiredEvent; processing that asks the session whether it has expired and, if so, queues
 * a SessionRemoveEvent for the cache layer.
 */
using Common;
using Communication.Interfaces;

namespace Communication.Server.HTTP.Implementation.Manager;

public abstract class WebSessionManager03Timers: WebSessionManager02Cache
{
    private readonly TimerScheduler _scheduler;
    private double _sessionidletimeout;

    protected sealed override TimerScheduler Scheduler => _scheduler;

    public sealed override double SessionIdleTimeout
    {
        get { return _sessionidletimeout; }
        set { SetSessionIdleTimeout(value); }
    }

    protected WebSessionManager03Timers()
        : base()
    {
        _scheduler = new TimerScheduler();
        _sessionidletimeout = DefaultSessionTimeout;
    }

    protected override void ScheduleExpiration (IWebBrowserSession session)
    {
        // The session is passed as the timeout's key; the callback only queues an event, so expiry
        // is handled by the state machine rather than inside the timer callback.
        Scheduler.SetTimeout(session, SessionIdleTimeout, () => QueueEvent(new SessionExpiredEvent(session)));
    }

    protected override void ReportExpired (IWebBrowserSession session)
    {
        QueueEvent(new SessionRemoveEvent(session));
    }

    protected sealed override void ProcessSessionExpired (SessionExpiredEvent e)
    {
        var s = e.Session;

        try
        {
            // A false result from SessionExpired leaves the session cached.
            if(s.SessionExpired())
                QueueEvent(new SessionRemoveEvent(s));
        }
        catch (Exception x)
        { Warning("W2238-03: WEB session expiration error:\n" + x.ToSummaryString()); }
    }

    private void SetSessionIdleTimeout (double value)
    {
        if(_sessionidletimeout != value)
        {
            _sessionidletimeout = value;
            // Any remaining session-timeout handlers use the original timeout,
            // but all future sessions (above) will be scheduled according to new timeout.
            Log.Debug("{0}", "M2239-04: WEB manager session-idle timeout adjusted to " + SessionIdleTimeout.ToString("0.000") + "s.");
        }
    }
}
