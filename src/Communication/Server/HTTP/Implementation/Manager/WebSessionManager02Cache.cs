/*
 * Keeps loaded sessions in a dictionary keyed by identifier bytes, compared by content through
 * ByteArrayComparer, and handles the lookup, add and remove events against it. A lookup that
 * misses asks CreateForLoad for a session and caches it; an add whose identifier is already
 * present hands back the cached object instead. Removal happens only when the cached entry is the
 * very object passed in; then the derived hook runs and the session is unloaded. Dictionary reads
 * and writes are locked, while hooks and session calls run outside the lock. Disposing queues a
 * purge that unloads every cached session.
 */
using Common;
using Communication.Interfaces;

namespace Communication.Server.HTTP.Implementation.Manager;

public abstract class WebSessionManager02Cache: WebSessionManager01State
{
    private readonly Dictionary<byte[], IWebBrowserSession> _map;

    protected WebSessionManager02Cache() : base()
    {
        _map = new Dictionary<byte[], IWebBrowserSession>(new ByteArrayComparer());
        AddHandler<PurgeCacheEvent>(ProcessPurgeCache);
    }

    /// <summary>
    /// Any exception, including one from CreateForLoad, is passed to Complete instead of being
    /// thrown, so the waiting caller receives it.
    /// </summary>
    protected override void ProcessLookup (LookupEvent e)
    {
        Exception error = null;

        try
        {
            var key = e.SessionKey;
            var session = TryGetSession(key);

            if(session == null)
            {
                session = CreateForLoad(key);

                if(session != null)
                {
                    // The ref lets AddSession swap in an already cached object with the same
                    // identifier, so Result is the object the map holds.
                    AddSession(ref session);
                }
            }

            e.Result = session;
        }
        catch (Exception ex)
        {
            error = ex;
        }

        e.Complete(error);
    }

    protected override void ProcessSessionAdd (SessionAddEvent e)
    {
        Exception error = null;

        try
        {
            var session = e.Session;

            if(session != null)
            {
                AddSession(ref session);
                e.Result = session;
            }
            else
                throw new ArgumentException("E2622-22: web session required.");
        }
        catch (Exception ex)
        {
            error = ex;
        }

        e.Complete(error);
    }

    /// <summary>
    /// Failures are only logged as warnings, since nothing waits on this event.
    /// </summary>
    protected override void ProcessSessionRemove (SessionRemoveEvent e)
    {
        try
        {
            RemoveSession(e.Session);
        }
        catch (Exception ex)
        {
            Warning("W2238-01: failed to remove session:\n" + ex.ToSummaryString());
        }
    }

    private void ProcessPurgeCache (PurgeCacheEvent e)
    {
        foreach(var session in _map.Values)
            session.Unload();
    }

    protected IWebBrowserSession TryGetSession (byte[] sessionkey)
    {
        IWebBrowserSession session;

        lock (_map)
        {
            _map.TryGetValue(sessionkey, out session);
        }

        return session;
    }

    /// <summary>
    /// The purge is queued as an event, so unloading runs through the state machine like the other
    /// events.
    /// </summary>
    protected override void Dispose (bool disposing)
    {
        base.Dispose(disposing);
        QueueEvent(new PurgeCacheEvent());
    }

    private void AddSession (ref IWebBrowserSession session)
    {
        IWebBrowserSession existing;
        var id = session.SessionIdentifier;

        lock (_map)
        {
            // Check and insert happen under one lock, so two adds with the same identifier cannot
            // both insert.
            if(!_map.TryGetValue(id, out existing))
                _map.Add(id, session);
        }

        if(existing == null)
        {
            TraceSessionCache("M2189-21: session " + DigestFormatter.To7String(id) + " [" + session + "] was added.");
            session.SessionAdded();// Start expiration.
            OnSessionAdded(session);
        }
        else
            session = existing;// Canceling add, use existing object.
    }

    private void RemoveSession (IWebBrowserSession session)
    {
        IWebBrowserSession test;
        var id = session.SessionIdentifier;

        bool removed;

        lock (_map)
        {
            // Example: if an old object's identifier is now mapped to a different object, the
            // ReferenceEquals test fails and the cached object stays in place.
            removed = _map.TryGetValue(id, out test) && ReferenceEquals(session, test);

            if(removed)
                _map.Remove(id);
        }

        if(removed)
        {
            OnSessionRemoved(session);
            session.Unload();
            TraceSessionCache("M2238-03: session " + DigestFormatter.To7String(id) + " was unloaded.");
        }
        else
            Warning("W2238-02: bad session argument.");
    }

    private class PurgeCacheEvent: EventBase
    { }
}
