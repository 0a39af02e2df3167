/*
 * Gives access to one file of a collection manager through an event-driven state machine. Open and
 * Close only queue events, and the handlers registered in the constructor move the state through
 * Initial, Opening, Opened, Closing and Closed, with Failed on an open error and Final after
 * disposal. Entering Opening or Closing starts background work that takes the lock and opens the
 * stream, or releases both. That work reports back by queuing OpenCompleteEvent, ErrorEvent or
 * CloseCompleteEvent. Callers of Open and Close wait in queues that are completed when Opened or
 * Closed is entered. When notifications are enabled, collection changes that affect this file
 * raise FileModified.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using DORLERIA.Changes;
using DORLERIA.Collections.Data;
using DORLERIA.Diagnostics;
using DORLERIA.Extensions;
using DORLERIA.Interfaces;
using DORLERIA.Namespaces;
using Common;
using Common.Stateful;

namespace DORLERIA.Collections;

public class SynchronizedFileAccessor : StatefulObject, IFileAccessor
{
    /// <summary>
    /// Guards only the FileModified delegate field.
    /// </summary>
    private readonly object _syncroot = new object();

    #region states

    private class Opening : StateBase
    {
        /// <summary>
        /// OpenWork reads the start event kept here to decide whether the lock is exclusive.
        /// </summary>
        public OpenStartEvent E { get; }

        public Opening(OpenStartEvent e)
        {
            this.E = e;
        }
    }

    private class Opened : StateBase
    {
        public OpenCompleteEvent E { get; }

        public Opened(OpenCompleteEvent e)
        {
            this.E = e;
        }
    }

    private class Closing : StateBase
    {
        /// <summary>
        /// Carries the lock handle and stream that CloseWork must release.
        /// </summary>
        public OpenCompleteEvent E { get; }

        public Closing(OpenCompleteEvent e)
        {
            this.E = e;
        }
    }

    private class Closed : StateBase
    {
        public Closed()
        {
        }
    }

    /// <summary>
    /// Failed derives from Closed, so every "is Closed" test also matches Failed. An open from
    /// Failed therefore retries, and OnEnterState checks for Failed inside its Closed branch.
    /// </summary>
    private class Failed : Closed
    {
        public Exception Error { get; }
        public Failed(Exception error)
        {
            this.Error = error;
        }
    }

    #endregion

    #region events
    
    private class OpenStartEvent : WaitableEventTaskBase<int>
    {
        public bool Exclusive { get; }

        public OpenStartEvent(bool exclusive)
        {
            this.Exclusive = exclusive;
        }
    }

    private class OpenCompleteEvent : EventBase
    {
        public ILockHandle LockHandle { get; }
        public Stream Content { get; }

        public OpenCompleteEvent(ILockHandle lhandle, Stream content)
        {
            this.LockHandle = lhandle;
            this.Content = content;
        }
    }

    private class ModifiedEvent : EventBase
    {
        public Change C { get; }

        public ModifiedEvent(Change c)
        {
            this.C = c;
        }
    }
    
    private class CloseStartEvent : WaitableEventTaskBase<int>
    {
    }

    private class CloseCompleteEvent : EventBase
    {
        private Exception? Error { get; }

        public CloseCompleteEvent(Exception? error)
        {
            this.Error = error;
        }
    }

    private class ErrorEvent : EventBase
    {
        public Exception Error { get; }
        
        public ErrorEvent(Exception error)
        {
            this.Error = error;
        }
    }

    private class DisposeEvent : EventBase
    {
    }

    
    #endregion

    public ICollectionManager Collections { get; }
    /// <summary>
    /// Available only in Opened, and throws during Opening and Closing as well.
    /// </summary>
    public Stream Content => (this.State as Opened)?.E?.Content ?? throw new InvalidOperationException("E4614-06: content unavailable when accessor is closed.");
    public LockDomain Domain { get; }
    public string FileName { get; }
    public bool IsOpen => this.State is Opened;
    protected bool WasDisposed { get; private set; }
    public FileMode Mode { get; }
    public FileAccess Access { get; }

    /// <summary>
    /// Holds open requests parked until Opened, Closed or Failed is reached.
    /// </summary>
    private readonly WaitableEventQueue<OpenStartEvent> _openwaiters;
    /// <summary>
    /// Holds close requests parked until Closed is reached.
    /// </summary>
    private readonly WaitableEventQueue<CloseStartEvent> _closewaiters;
    private EventHandler? _filemodified;
    
    /// <summary>
    /// Subscribing takes the lock because ProcessModified reads the delegate from another thread.
    /// </summary>
    public event EventHandler? FileModified
    {
        add
        {
            lock (_syncroot)
            {
                _filemodified += value;
            }
        }
        remove
        {
            lock (_syncroot)
            {
                _filemodified -= value;
            }
        }
    }
    
    public SynchronizedFileAccessor(
        ICollectionManager collections,
        string filename,
        LockDomain domain = LockDomain.Local,
        FileMode? mode = null,
        FileAccess? access = null,
        bool enablenotifications = false)
    {
        this.FileName = ValidateFileName(filename);
        this.Collections = collections ?? throw new ArgumentNullException(nameof(collections));
        this.Domain = domain;
        this.Access = access ?? FileAccess.ReadWrite;
        this.Mode = mode ?? FileMode.OpenOrCreate;
        _openwaiters = new WaitableEventQueue<OpenStartEvent>();
        _closewaiters = new WaitableEventQueue<CloseStartEvent>();
        this.AddHandler<OpenStartEvent>(this.ProcessOpen);
        this.AddHandler<OpenCompleteEvent>(this.ProcessOpenComplete);
        this.AddHandler<CloseStartEvent>(this.ProcessCloseStart);
        this.AddHandler<CloseCompleteEvent>(this.ProcessCloseComplete);
        this.AddHandler<ModifiedEvent>(this.ProcessModified);
        this.AddHandler<DisposeEvent>(this.ProcessDispose);
        this.AddHandler<ErrorEvent>(this.ProcessError);
        if (enablenotifications)
        {
            // Without enablenotifications, FileModified is never raised. The handler is removed on
            // entering Final.
            this.Collections.CollectionChanged += this.OnCollectionChanged;
        }
    }

    protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(DORLERIAFileAccessorVerboseTraceFlag));
    protected override bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(DORLERIAFileAccessorEventsTraceFlag));
    private string ValidateFileName(string argument)
    {
        argument = argument ?? throw new ArgumentNullException(nameof(argument));
        return PathBuilder.Parse(argument).ToPath();
    }

    protected override void Dispose(bool disposing)
    {
        // Disposal goes through the normal close path. The DisposeEvent is queued once Closed is
        // reached, or at once when the file is not open, so the lock and stream are released
        // before Final.
        WasDisposed = true;
        // WasDisposed is set before the close is queued, so the close path ends by queuing a
        // DisposeEvent and reaching Final.
        this.QueueEvent(new CloseStartEvent());
    }

    protected override void OnEnterState(StateBase snew)
    {
        base.OnEnterState(snew);
        
        if (snew is Opening opening)
        {
            // OpenWork runs off the event-handling path and catches its own exceptions, reporting
            // them as events.
            Task.Factory.StartNew(() => OpenWork(opening.E));
        }
        else if (this.State is Opened)
        {
            // Completes every parked open request successfully.
            _openwaiters.Complete(error: null);
        }
        else if (this.State is Closing closing)
        {
            Task.Factory.StartNew(() => CloseWork(closing.E));
        }
        else if (this.State is Closed)
        {
            _closewaiters.Complete(error: null);
            if (WasDisposed)
            {
                this.QueueEvent(new DisposeEvent());
                // Open requests that were parked while disposing fail with ObjectDisposedException
                // instead of reopening.
                _openwaiters.Complete(error: new ObjectDisposedException(nameof(SynchronizedFileAccessor)));
            }
            else if (this.State is Failed failed)
            {
                // The open error is delivered to every caller waiting on this open.
                _openwaiters.Complete(error: failed.Error);
            }
            else
            {
                // Open requests that arrived during Closing are queued again, so from Closed the
                // first one starts a fresh Opening.
                _openwaiters.Requeue(
                    f =>
                    {
                        this.QueueEvent(f);
                    });
            }
        }
        else if (this.State is Final)
        {
            this.Collections.CollectionChanged -= this.OnCollectionChanged;
        }
    }

    private void ProcessOpen(OpenStartEvent e)
    {
        bool waiting = false;
        Exception? error = null;

        try
        {
            // Initial, Closed and Failed (via Closed) all start a new open.
            if (this.State is Closed || this.State is Initial)
            {
                // Enqueue reports whether the event is parked. If it is not, the event is
                // completed at the end of this method.
                waiting = _openwaiters.Enqueue(e);
                this.SetState(new Opening(e));
            }
            else if (this.State is Opening)
            {
                // Later requests share the open already in progress.
                waiting = _openwaiters.Enqueue(e);
            }
            else if (this.State is Closing)
            {
                // Parked until Closed is reached, then requeued to reopen the file.
                waiting = _openwaiters.Enqueue(e);
            }
            else if (this.State is Opened)
            {
                // the file is already open
            }
            else
            {
                throw new InvalidOperationException($"E4842-15: can not open in state [{this.State}].");
            }
        }
        catch (Exception exception)
        {
            error = exception;
        }

        if (!waiting)
        {
            e.Complete(error);
        }
    }

    private void ProcessOpenComplete(OpenCompleteEvent e)
    {
        if (this.State is Opening)
        {
            // If disposal began during the open, the state goes straight to Closing so the new
            // lock and stream are released.
            this.SetState(WasDisposed ? (StateBase)new Closing(e) : new Opened(e));
        }
        else
        {
            ReportUnhandledEvent(e);
        }
    }

    private void ProcessModified(ModifiedEvent e)
    {
        EventHandler? handler;

        lock (_syncroot)
        {
            // The delegate is copied under the lock and invoked outside it, so handlers can
            // subscribe or unsubscribe without blocking.
            handler = _filemodified;
        }

        if (handler != null)
        {
            handler(this, EventArgs.Empty);
        }
    }

    private void ProcessCloseStart(CloseStartEvent e)
    {
        bool waiting = false;

        if (this.State is Opened opened)
        {
            // The lock and stream held by Opened pass to Closing for release.
            waiting = _closewaiters.Enqueue(e);
            this.SetState(new Closing(opened.E));
        }
        else if (this.State is Closing)
        {
            waiting = _closewaiters.Enqueue(e);
        }
        else if (this.State is Initial || this.State is Failed || this.State is Closed)
        {
            // not open: nothing to do
            if (WasDisposed)
            {
                // Disposal while not open goes straight to Final.
                this.QueueEvent(new DisposeEvent());
            }
        }
        else
        {
            ReportUnhandledEvent(e);
        }

        if (!waiting)
        {
            // no one is waiting for the close so it may be completed here
            e.Complete(error: null);
        }
    }

    private void ProcessCloseComplete(CloseCompleteEvent e)
    {
        if (this.State is Closing)
        {
            this.SetState(new Closed());
        }
        else
        {
            ReportUnhandledEvent(e);
        }
    }

    private void ProcessDispose(DisposeEvent e)
    {
        // Final is reached only from a state that holds no lock or stream.
        if (this.State is Closed || this.State is Initial || this.State is Failed)
        {
            this.SetState(new Final());
        }
        else
        {
            ReportUnhandledEvent(e);
        }
    }

    private void ProcessError(ErrorEvent e)
    {
        if (!(this.State is Failed))
        {
            // Only OpenWork queues ErrorEvent, so this normally replaces Opening. OnEnterState
            // then fails the parked opens.
            this.SetState(new Failed(e.Error));
        }
        else if (!(this.State is Final))
        {
            ReportUnhandledEvent(e);
        }
    }

    public Task Open(bool exclusive)
    {
        // Only a warning: the open still proceeds with an exclusive lock.
        if (exclusive && (this.Access & FileAccess.Write) == 0)
        {
            Warning(
                true,
                "W4620-12: acquiring exclusive access on read-only file.");
        }
        
        // The returned task completes when the open succeeds or fails, or at once if the file is
        // already open.
        return this.QueueEvent(new OpenStartEvent(exclusive)).Task;
    }

    public Task Close()
    {
        return this.QueueEvent(new CloseStartEvent()).Task;
    }

    private async void OpenWork(OpenStartEvent e)
    {
        Stream? content = null;
        ILockHandle? lhandle = null;
        
        try
        {
            // The lock is taken before the file is opened, so the stream is only ever used under
            // the lock.
            lhandle = await this.Collections.Lock(this.FileName, e.Exclusive, this.Domain).GetHandle();
            content = await this.Collections.OpenFile(this.FileName, this.Mode, this.Access);

            Trace(
                this.Verbose,
                $"M5126-12: open  [{content}] file {this.FileName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} ...");

            this.QueueEvent(new OpenCompleteEvent(lhandle, content));
            // Clearing these hands ownership to the state machine, so the finally block disposes
            // only what was acquired before a failure.
            content = null;
            lhandle = null;
        }
        catch (Exception error)
        {
            Warning(
                true,
                $"W4614-07: open error [{error.GetType().Name}]:", error);
            this.QueueEvent(new ErrorEvent(error));
        }
        finally
        {
            content?.Dispose();
            lhandle?.Dispose();
        }
    }

    private void CloseWork(OpenCompleteEvent e)
    {
        Exception? error = null;
        
        try
        {
            Trace(
                this.Verbose,
                $"M5126-12: close [{e.Content}] ...");

            try
            {
                // The stream is disposed before the lock is released, and the lock is released
                // even if disposal throws.
                e.Content.Dispose();
            }
            finally
            {
                e.LockHandle.Dispose();
            }
        }
        catch (Exception exception)
        {
            Warning(
                true,
                $"W4614-08: closing error: {exception.Message}",
                exception);
        }
        // Queued in every case, so the state always leaves Closing, even after a close error.
        this.QueueEvent(new CloseCompleteEvent(error));
    }
    
    private void OnCollectionChanged(object? sender, NamespaceEventArgs e)
    {
        // Only changes to this accessor's file lead to a ModifiedEvent.
        var change = e.ChangeSet?.ExtractChange(this.FileName);
        if (change != null)
        {
            Trace(
                this.Verbose,
                $"R5118-01: file {this.FileName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} changed ...");
            this.QueueEvent(new ModifiedEvent(change));
        }
    }
}
