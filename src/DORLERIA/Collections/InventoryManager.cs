/*
 * Runs the mount and close lifecycle of the workspace inventory collection as an event-driven
 * state machine. Public calls and async work completions post events through QueueEvent. The
 * Process* handlers react to those events and call SetState, and OnEnterState starts the work that
 * belongs to each new state. Mount goes from Mounting through InventoryMountWork, which mounts the
 * inventory and installs groups, repository preferences, mount tables and the publication cache,
 * and ends in Available or Unavailable. Close goes through Closing and CloseWork, which disposes
 * the lazily built services and unmounts every recorded collection, and ends back in Initial (or
 * Final after disposal). The recorded mount paths in _unmountlist and the shared DisposalContext
 * are the state that links mounting to closing.
 */
using System;
using System.IO;
using Common;
using Common.Stateful;
using DORLERIA.Collections.Data;
using System.Threading.Tasks;
using Common.Collections;
using Security.Context;
using DORLERIA.Repositories.Data;
using System.Collections.Generic;
using DORLERIA.Manifest;
using DORLERIA.FileSystems;
using DORLERIA.Repositories;
using DORLERIA.Diagnostics;
using DORLERIA.Notifications;
using System.Runtime.InteropServices.Marshalling;
using System.Linq;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Interfaces;
using DORLERIA.Exceptions;
using DORLERIA.Contacts;
using DORLERIA.Shell;
using DORLERIA.Extensions;
using System.Linq.Expressions;
namespace DORLERIA.Collections
{
    /// <summary>
    /// The nested Mounting, Available, Unavailable and Closing classes, together with Initial and
    /// Final, are the states; each event handler checks the current state before acting.
    /// </summary>
    internal class InventoryManager : StatefulObject, IInventoryManager
    {
        /// <summary>
        /// Holds Close callers that must wait for closing to finish; all of them are completed when
        /// the machine enters Initial or Final.
        /// </summary>
        private readonly WaitableEventQueue<InventoryManager.CloseEvent> _closewaiters;
        /// <summary>
        /// Holds Mount callers until the inventory becomes Available (completed without error) or
        /// Unavailable (completed with its error).
        /// </summary>
        private readonly WaitableEventQueue<InventoryManager.MountStartEvent> _mountwaiters;
        /// <summary>
        /// Guards _unmountlist, which is added to from Report and from the async mount work and is
        /// read during CloseWork.
        /// </summary>
        private readonly object _syncroot = new();
        /// <summary>
        /// Each service is wrapped in a Lazy so it is built on first access, and InvalidateServices
        /// can swap in a fresh wrapper for each mount.
        /// </summary>
        private Lazy<IMountManager> _mountmanager;
        private Lazy<IRepositoryPreferences> _repositorypreferences;
        private Lazy<IContactManager> _contactmanager;
        private Lazy<IDashboardManager> _dashboard;
        private Lazy<IPostingManager> _postings;
        private Lazy<INotificationStore> _notifications;
        private Lazy<INotificationAcquirer> _notificationacquire;
        private Lazy<IPublicationManager> _publications;
        /// <summary>
        /// Mount paths that close must unmount, kept in insertion order; a path added twice is kept
        /// once, and CloseWork walks the set in reverse.
        /// </summary>
        private readonly OrderedSet<string> _unmountlist;
        /// <summary>
        /// Set when Close arrives while mounting; it is consumed once the mount ends (Available or
        /// Unavailable) by queuing a new CloseEvent.
        /// </summary>
        private Boolean _closepending;
        /// <summary>
        /// Every service built by the Validate* factories is registered here, so CleanupServices
        /// can dispose them all at once during close.
        /// </summary>
        private DisposalContext _disposal;
        /// <summary>
        /// May yield null, because ValidateDashboardManager returns null when the dashboard type
        /// cannot be created.
        /// </summary>
        public IDashboardManager Dashboard => _dashboard.Value;
        public IContactManager ContactManager => _contactmanager.Value;
        /// <summary>
        /// Non-null only while the state is Available, which is the only state that carries the
        /// mounted inventory entry.
        /// </summary>
        public ICollectionManagerEntry? Entry
        {
            get => (State as Available)?.Entry;
        }
        public int ID { get; }
        public Boolean IsMounting => State is Mounting;
        public Boolean IsAvailable => State is Available;

        public IMountManager MountManager => _mountmanager.Value;
        public INotificationAcquirer NotificationAcquirer => _notificationacquire.Value;
        public INotificationStore Notifications => _notifications.Value;
        public IPostingManager Postings => _postings.Value;
        public IPublicationManager Publications => _publications.Value;
        protected IRepositoryLocator Repository
            => Workspace.DefaultRepository;
        public IRepositoryPreferences RepositoryPreferences => _repositorypreferences.Value;

        public string Selector { get; }
        protected ISecurityContext Security
            => Workspace.DefaultSecurity;
        public Boolean WasDisposed { get; private set; }
        protected DORLERIAWorkspace Workspace { get; }

        public InventoryManager(DORLERIAWorkspace workspace, string? selector = null)
        {
            // Gives each instance a number that ToString appends, so trace output can tell
            // instances apart.
            ID = ObjectNumberFactory.GetNextID();
            Workspace = workspace
                ?? throw new ArgumentNullException(nameof(workspace));
            // Without a selector, "0" is used; it goes into BuildWorkspaceURI when the inventory
            // location is built.
            Selector = selector ?? "0";
            _disposal = new DisposalContext(true);
            _mountwaiters = new WaitableEventQueue<MountStartEvent>();
            _closewaiters = new WaitableEventQueue<CloseEvent>();
            _unmountlist = new OrderedSet<string>();
            // All the Lazy fields are still null here, so every "?? true" test passes and each
            // service gets its first wrapper.
            InvalidateServices();
            // Each event type gets exactly one handler; QueueEvent delivers events to these
            // handlers, which run the state transitions.
            AddHandler<MountStartEvent>(ProcessMountStart);
            AddHandler<MountCompleteEvent>(ProcessMountComplete);
            AddHandler<NotificationReceiveEvent>(ProcessNotificationReceive);
            AddHandler<NotificationCaptureEvent>(ProcessNotificationCapture);
            AddHandler<CloseCompleteEvent>(ProcessCloseComplete);
            AddHandler<UnMountedEvent>(ProcessUnMounted);
            AddHandler<ErrorEvent>(ProcessError);
            AddHandler<CloseEvent>(ProcessClose);
        }

        public override string ToString()
            => base.ToString() + "(" + ID.ToString() + ")";

        protected override bool ShowState => ClassTrace.IsTraceEnabled(typeof(DORLERIAInventoryStateTraceFlag));
        protected override bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(DORLERIAInventoryEventTraceFlag));
        protected Boolean Verbose => ClassTrace.IsTraceEnabled(typeof(DORLERIAInventoryVerboseTraceFlag))
            || ClassTrace.IsTraceEnabled(typeof(DORLERIAWorkspaceVerboseTraceFlag));
        protected Boolean ShowMount => Verbose
            || ClassTrace.IsTraceEnabled(typeof(DORLERIAMountVerboseTraceFlag));
        /// <summary>
        /// Replaces a service wrapper only when it is null or its value was already created; a
        /// wrapper that was never touched would build a fresh instance anyway, so it is kept. For
        /// example, if MountManager was read during the last mount, it gets a new Lazy, and the old
        /// instance stays in _disposal.
        /// </summary>
        private void InvalidateServices()
        {
            if (_mountmanager?.IsValueCreated ?? true)
            {
                _mountmanager = new(ValidateMountManager);
            }
            if (_repositorypreferences?.IsValueCreated ?? true)
            {
                _repositorypreferences = new(ValidateRepositoryPreferences);
            }
            if (_contactmanager?.IsValueCreated ?? true)
            {
                _contactmanager = new(ValidateContactManager);
            }
            if (_postings?.IsValueCreated ?? true)
            {
                _postings = new(ValidatePostingManager);
            }
            if (_dashboard?.IsValueCreated ?? true)
            {
                _dashboard = new(ValidateDashboardManager);
            }
            if (_notifications?.IsValueCreated ?? true)
            {
                _notifications = new(ValidateNotifications);
            }
            if (_notificationacquire?.IsValueCreated ?? true)
            {
                _notificationacquire = new(ValidateNotificationAcquirer);
            }
            if (_publications?.IsValueCreated ?? true)
            {
                _publications = new(ValidatePublicationManager);
            }
        }
        /// <summary>
        /// Each file-backed factory opens a SynchronizedFileAccessor on its own workspace file in
        /// the local lock domain and registers the resulting service for disposal.
        /// </summary>
        private IPublicationManager ValidatePublicationManager()
        {
            var value = new DORLERIAPublicationManager(new SynchronizedFileAccessor(Workspace, DORLERIAWorkspace.DefaultPublicationStoreFileName, Data.LockDomain.Local));
            _disposal.AddDisposal(value);
            return value;
        }
        private IMountManager ValidateMountManager()
        {
            var value = new MountManager(new SynchronizedFileAccessor(Workspace, DORLERIAWorkspace.DefaultMountTableFileName, Data.LockDomain.Local, null, null, true));
            _disposal.AddDisposal(value);
            return value;
        }
        private IRepositoryPreferences ValidateRepositoryPreferences()
        {
            var value = new RepositoryPreferencesManager(new SynchronizedFileAccessor(Workspace, DORLERIAWorkspace.DefaultRepositorySettingsFileName, Data.LockDomain.Local));
            _disposal.AddDisposal(value);
            return value;
        }
        private IContactManager ValidateContactManager()
        {
            var value = new DORLERIAContactManager(Workspace);
            _disposal.AddDisposal(value);
            return value;
        }
        private IPostingManager ValidatePostingManager()
        {
            // The posting manager type is looked up by name at runtime and built with the
            // workspace; nothing catches a failure here, so it reaches whoever first reads
            // Postings.
            var value = ((IPostingManager)Activator.CreateInstance(PartialTypeResolver.Resolve("DORLERIA.Shell.DORLERIAPostingManager"), Workspace));
            _disposal.AddDisposal(value);
            return value;
        }
        /// <summary>
        /// If creating the dashboard fails, a warning is logged and null is returned instead of
        /// throwing. The Lazy stores that null as its value, so InvalidateServices will replace it
        /// on the next mount.
        /// </summary>
        private IDashboardManager? ValidateDashboardManager()
        {
            IDashboardManager? value;
            try
            {
                value = ((IDashboardManager)Activator.CreateInstance(PartialTypeResolver.Resolve("DORLERIA.Dashboard.DORLERIADashboardManager"), Workspace));
                _disposal.AddDisposal(value);
            }
            catch (Exception ex)
            {
                Warning(true, "W4994-01: dashboard manager unavailable:", ex);
                value = null;
            }
            return value;
        }
        /// <summary>
        /// A failure is turned into a null store, and ProcessNotificationCapture allows for that
        /// with Notifications?.Update.
        /// </summary>
        private DORLERIA.Notifications.INotificationStore? ValidateNotifications()
        {
            DORLERIA.Notifications.INotificationStore? value;
            try
            {
                var fileaccessor = new SynchronizedFileAccessor(Workspace, DORLERIAWorkspace.DefaultNotificationsFileName, Data.LockDomain.Local);
                value = ((INotificationStore)Activator.CreateInstance(PartialTypeResolver.Resolve("DORLERIA.Notifications.DORLERIANotificationStore"), fileaccessor));
            }
            catch (Exception ex)
            {
                Warning(true, "W5092-10: notification store unavailable:", ex);
                value = null;
            }
            return value;
        }
        /// <summary>
        /// Like the other optional services, a failure to resolve or construct the acquirer yields
        /// null plus a warning.
        /// </summary>
        private DORLERIA.Notifications.INotificationAcquirer? ValidateNotificationAcquirer()
        {
            try
            {
                return (INotificationAcquirer)Activator.CreateInstance(PartialTypeResolver.Resolve("DORLERIA.Notifications.DORLERIANotificationAcquirer"), Workspace);
            }
            catch (Exception ex)
            {
                Warning(true, "W5092-14: notification acquirer unavailable:", ex);
                return null;
            }
        }
        /// <summary>
        /// The returned task finishes when ProcessClose completes the event, either at once or
        /// later through _closewaiters.
        /// </summary>
        public Task Close()
        {
            return QueueEvent(new CloseEvent()).Task;
        }
        /// <summary>
        /// The returned task finishes when the inventory becomes Available, or fails with the error
        /// from ProcessMountStart or the Unavailable state.
        /// </summary>
        public Task<int> Mount()
        {
            return QueueEvent(new MountStartEvent()).Task;
        }
        /// <summary>
        /// Registers the context with the workspace certificates first, so the installer gets the
        /// registered context; without an inventory projector it throws NotSupportedException.
        /// </summary>
        public void Register(ISecurityContext security)
        {
            security = Workspace.Certificates.RegisterContext(security);
            var handle = Workspace.TryOpenInventoryProjector();
            if (handle != null)
            {
                new InventoryInstaller(handle)
                    .Register(security);
            }
            else
            {
                throw new NotSupportedException("E4510-16: inventory unavailable.");
            }
        }
        /// <summary>
        /// Takes a collection status report. Ready collections that are not the default application
        /// are recorded for unmounting on close, every report is passed to MountManager, and
        /// publications are told only while Available.
        /// </summary>
        public void Report(ICollectionManagerEntry centry)
        {
            Trace(ShowMount, "R4946-02: collection " + centry.CollectionURI.Quote() + " " + (centry.IsReady
                    ? "mounted"
                    : (centry.IsMounting
                        ? "mounting"
                        : "unmounted")) + " at " + centry.FileName.Quote() + " in state [" + State?.ToString() + "] ...");
            if (centry.IsReady
                && !centry.IsDefaultApplication)
            {
                RegisterMount(centry.CollectionURI, centry.FileName);
            }
            MountManager.Report(centry);
            if (State is Available)
            {
                ReportToPublications(centry);
            }
        }
        /// <summary>
        /// Both ready and still-mounting collections count as Mounted; any other collection is
        /// reported as UnMounted.
        /// </summary>
        private void ReportToPublications(ICollectionManagerEntry centry)
        {
            Publications.Report(centry.CollectionURI
                        , centry.IsReady || centry.IsMounting
                            ? PublicationEventKind.Mounted
                            : PublicationEventKind.UnMounted
                        , centry.Manifest.GetReportParameters(Security));
        }
        public void UnMounting()
        {
            Trace(ShowMount, "R4841-06: unmounting ...");
        }
        /// <summary>
        /// Queues an event instead of changing state directly, so the move to Initial happens in
        /// ProcessUnMounted.
        /// </summary>
        public void UnMounted()
        {
            Trace(ShowMount, "R4841-06: unmounted ...");
            QueueEvent(new UnMountedEvent());
        }
        /// <summary>
        /// Runs the side effects of each state once the state has been set; the work a state starts
        /// reports back later through queued events.
        /// </summary>
        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);
            if (snew is Mounting)
            {
                Trace(Verbose, "M4441-08: inventory mounting ...");
                // Closing disposed every service through _disposal, so the wrappers are renewed
                // before the mount work reads any service.
                InvalidateServices();
                // The mount work is not awaited here; its result comes back as a
                // MountCompleteEvent or an ErrorEvent, so the next state is set by the event
                // handlers.
                InventoryMountWork()
                    .ContinueWith(OnInventoryMountCompleted);
            }
            else if (snew is Available)
            {
                OnEnterAvailable();
            }
            else if (snew is Unavailable unavailable)
            {
                Warning(true, "W4441-10: DORLERIA workspace inventory unavailable.");
                // Fails every waiting Mount caller with the error stored in the Unavailable state.
                _mountwaiters.Complete(unavailable.Error);
                // A Close that arrived during mounting was deferred; it is queued again now that
                // mounting has ended.
                if (_closepending)
                {
                    _closepending = false;
                    QueueEvent(new CloseEvent());
                }
            }
            else if (snew is Closing closing)
            {
                // Unsubscribing before CloseWork stops new NotificationCaptureEvents from being
                // queued while services are being disposed.
                NotificationDispatcher.RawEvent -= OnRawEvent;
                NotificationDispatcher.AppEvent -= OnAppEvent;
                // Closing.Previous holds the Available state, so the inventory entry can still be
                // reached for unmounting.
                CloseWork(closing.Previous.Entry);
            }
            else if (snew is Initial or Final)
            {
                NotificationDispatcher.RawEvent -= OnRawEvent;
                NotificationDispatcher.AppEvent -= OnAppEvent;
                _closepending = false;
                _closewaiters.Complete();
            }
        }

        /// <summary>
        /// Marks the workspace mounted and subscribes to notifications before releasing the Mount
        /// callers, so callers resume with the inventory fully set up.
        /// </summary>
        private void OnEnterAvailable()
        {
            Trace(Verbose, "M4441-08: inventory mounted.");
            Workspace.SetInventoryMounted(this);
            NotificationDispatcher.RawEvent += OnRawEvent;
            NotificationDispatcher.AppEvent += OnAppEvent;
            _mountwaiters.Complete();
        }

        /// <summary>
        /// A faulted mount becomes an ErrorEvent; otherwise the mounted entry is carried by a
        /// MountCompleteEvent.
        /// </summary>
        private void OnInventoryMountCompleted(Task<ICollectionManagerEntry> task)
        {
            var error = task.Exception;
            if (error != null)
            {
                QueueEvent(new ErrorEvent(error));
            }
            else
            {
                QueueEvent(new MountCompleteEvent(task.Result));
            }
        }
        /// <summary>
        /// Initial or Unavailable start a new mount if the workspace allows it. Mounting makes the
        /// caller join the mount in progress. Available leaves error null, so the caller completes
        /// at once. Any other state fails with InvalidOperationException.
        /// </summary>
        private void ProcessMountStart(MountStartEvent e)
        {
            Boolean wait = false;
            Exception? error = null;
            try
            {
                if (State is (Initial or Unavailable))
                {
                    if (Workspace.CanInventoryBeMounted)
                    {
                        // Enqueue reports whether the event is now held; a held event is completed
                        // later by _mountwaiters.Complete instead of below.
                        wait = _mountwaiters.Enqueue(e);
                        SetState(new Mounting());
                    }
                    else
                    {
                        throw new InvalidOperationException("E4441-05: conditions to mount inventory are not met.");
                    }
                }
                else if (State is Mounting)
                {
                    wait = _mountwaiters.Enqueue(e);
                }
                else if (State is not Available)
                {
                    if (State is Unavailable unavailable)
                    {
                        throw new InventoryUnavailableException("E4441-06: inventory is not available.", unavailable.Error);
                    }
                    else
                    {
                        throw new InvalidOperationException("E4441-07: cannot mount in state [" + State?.ToString() + "].");
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
            // An event that was not queued as a waiter is completed here, with the caught
            // exception or with success.
            if (!wait)
            {
                e.Complete(error);
            }
        }
        /// <summary>
        /// A mount result is accepted only while Mounting; a result arriving in any other state
        /// goes to ReportUnhandledEvent.
        /// </summary>
        private void ProcessMountComplete(MountCompleteEvent e)
        {
            if (State is Mounting)
            {
                SetState(new Available(e.Entry));
                if (_closepending)
                {
                    _closepending = false;
                    QueueEvent(new CloseEvent());
                }
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }
        /// <summary>
        /// Moves to Initial from any other state; entering Initial also completes any waiting Close
        /// callers.
        /// </summary>
        private void ProcessUnMounted(UnMountedEvent e)
        {
            if (State is not Initial)
            {
                SetState(new Initial());
            }
        }

        private void ProcessNotificationReceive(NotificationReceiveEvent e)
        {
            if (State is Available)
            {
                Trace(true, LogSeverity.highlight, "M5094-12: unused [NotificationReceiveEvent]");
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        /// <summary>
        /// Only captures that arrive while Available and are flagged ShouldCapture are stored.
        /// Captures queued before unsubscription may be handled after close, so Initial and Final
        /// ignore them silently.
        /// </summary>
        private void ProcessNotificationCapture(NotificationCaptureEvent e)
        {
            if (State is Available)
            {
                if (e.Info.ShouldCapture)
                {
                    Notifications?.Update(e.Info);
                }
            }
            else if (State is not Initial
                && State is not Final)
            {
                ReportUnhandledEvent(e);
            }
        }

        /// <summary>
        /// Available starts Closing and Mounting defers the close; in both cases the caller waits.
        /// Any other state moves straight to Initial, or to Final once disposed, and completes the
        /// caller here.
        /// </summary>
        private void ProcessClose(CloseEvent e)
        {
            Boolean wait = false;
            Exception? result = null;
            try
            {
                if (State is Available available)
                {
                    wait = _closewaiters.Enqueue(e);
                    SetState(new Closing(available));
                }
                else if (State is Mounting)
                {
                    wait = _closewaiters.Enqueue(e);
                    _closepending = true;
                }
                else if (!WasDisposed)
                {
                    // Entering Initial also completes callers that an earlier close left in
                    // _closewaiters.
                    SetState(new Initial());
                }
                else
                {
                    SetState(new Final());
                }
            }
            catch (Exception ex)
            {
                result = ex;
            }
            if (!wait)
            {
                e.Complete(result);
            }
        }
        private void ProcessCloseComplete(CloseCompleteEvent e)
        {
            if (State is Closing)
            {
                Trace(Verbose, "M4935-09: inventory closed, return to initial state.");
                SetState(new Initial());
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }
        /// <summary>
        /// The first error moves the machine to Unavailable with the reported exception; further
        /// errors while already Unavailable are reported as unhandled.
        /// </summary>
        private void ProcessError(ErrorEvent e)
        {
            if (State is not Unavailable)
            {
                var error = e.Error != null
                    ? e.Error.PruneToSignificant()
                    : new ApplicationException("E4441-12: unspecified inventory error.");
                Warning(true, "E4441-09: DORLERIA workspace inventory mount failed:", e.Error);
                SetState(new Unavailable(e.Error));
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }
        /// <summary>
        /// Marks the instance disposed and queues a close. The close reaches Final only when
        /// ProcessClose sees a state other than Available or Mounting; a close that goes through
        /// Closing ends in Initial.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            WasDisposed = true;
            QueueEvent(new CloseEvent());
        }

        /// <summary>
        /// Disposes every service registered by the Validate* factories.
        /// </summary>
        private void CleanupServices()
        {
            Trace(Verbose, "M4972-05: disposing services " + _disposal.NumberOfObjects.ToString() + ":", _disposal.Items.ToSeparatorList("\n"));
            _disposal.Dispose();
        }

        protected class Mounting : StateBase
        {
        }

        protected class Available(ICollectionManagerEntry entry) : StateBase
        {
            public ICollectionManagerEntry Entry { get; } = entry;
        }
        protected class Unavailable(Exception error) : StateBase
        {
            public Exception? Error { get; } = error;
        }

        /// <summary>
        /// Keeps the Available state it came from, so CloseWork can unmount the inventory entry.
        /// </summary>
        protected class Closing(Available available) : StateBase
        {
            public Available Previous { get; } = available;
        }

        /// <summary>
        /// A waitable event whose task is returned by Mount; it is held by _mountwaiters until the
        /// mount ends.
        /// </summary>
        protected class MountStartEvent : WaitableEventTaskBase<Int32>
        {
        }

        protected class MountCompleteEvent(ICollectionManagerEntry entry) : EventBase
        {
            public ICollectionManagerEntry Entry { get; } = entry;
        }

        protected class NotificationReceiveEvent(NotificationEventArgs args) : EventBase
        {
            public NotificationEventArgs Arguments { get; } = args;
        }
        protected class NotificationCaptureEvent(INotificationInfo info) : EventBase
        {
            public INotificationInfo Info { get; } = info;
        }
        protected class UnMountedEvent : EventBase
        {
        }
        /// <summary>
        /// A waitable event whose task is returned by Close; it is held by _closewaiters while
        /// closing is in progress.
        /// </summary>
        protected class CloseEvent : WaitableEventTaskBase<Int32>
        {
        }
        protected class CloseCompleteEvent : EventBase
        {
        }
        protected class ErrorEvent(Exception error) : EventBase
        {
            public Exception? Error { get; } = error;
        }

        private void OnRawEvent(object? sender, NotificationEventArgs args)
        {
        }
        /// <summary>
        /// Subscribed only while Available; it does no work itself and just queues a capture event
        /// for the state machine.
        /// </summary>
        private void OnAppEvent(object? sender, INotificationInfo info)
        {
            Trace(Verbose, "M5095-06: inventory app-event " + info.Kind.Quote() + " received ...");
            QueueEvent(new NotificationCaptureEvent(info));
        }

        /// <summary>
        /// performs a direct load of a mount table from a file path,
        /// directly querying the <paramref name="fs"/>.
        /// </summary>
        protected MountTable LoadBasicMountFile(IFileSystemProjector fs, string pathspec)
        {
            // The stream is opened read-write and disposed by the using declaration once the
            // serializer has loaded the table.
            using var stream = fs.OpenFile(pathspec, FileMode.Open, FileAccess.ReadWrite);
            return new MountTableSerializer().Load(stream);
        }
        /// <summary>
        /// Checks only the path mount/DefaultMountFileName in the inventory namespace, so the
        /// result has zero or one table. A missing file is skipped, a file that fails to load is
        /// logged and skipped, and an entry without a namespace throws ArgumentException.
        /// </summary>
        protected MountTable[] LoadBasicMountTables(ICollectionManagerEntry inventry)
        {
            var locations = new string[] { DORLERIAWorkspace.DefaultMountFileName };
            var io = inventry.FS?.IO
                ?? throw new ArgumentException("E4497-01: inventory namespace required.");
            var list = new List<MountTable>();
            foreach (var name in locations)
            {
                string[] path = ["mount", name];
                var pathstring = path.ToPath();
                if (io.Exists(path))
                {
                    Trace(Verbose, "M4351-06: mount script " + pathstring.Quote() + " loading ...");
                    try
                    {
                        list.Add(LoadBasicMountFile(inventry.FS!, pathstring));
                    }
                    catch (Exception ex)
                    {
                        Warning(true, "W4351-05: mount script " + pathstring.Quote() + " loading failed:", ex);
                    }
                }
            }
            return list.ToArray();
        }
        /// <summary>
        /// Asks the mount manager for auto-mount records only; if the request fails, a warning is
        /// logged and an empty table is returned so mounting can go on.
        /// </summary>
        private async Task<MountTable> LoadMountTable()
        {
            MountTable table;
            var query = new MountTableQuery();
            query.AutoMountOnly = true;
            try
            {
                table = new(await MountManager.ReadMountRecords(query));
            }
            catch (Exception ex)
            {
                ex = ex.PruneToSignificant();
                Warning(true, "E4935-11: mount manager request failed: " + ex.Message, ex);
                table = new();
            }
            return table;
        }
        /// <summary>
        /// File tables come first and the mount manager table last, and empty tables are dropped.
        /// For example, a file table with 3 records plus an empty manager table traces "mounting 3
        /// record(s) from 1 table(s)".
        /// </summary>
        private async Task InstallMountTables(ICollectionManagerEntry entry)
        {
            var tables = LoadBasicMountTables(entry);
            var combined = tables
                .Append(await LoadMountTable())
                .Where(t => 0 < t.Count)
                .ToArray();
            Trace(ShowMount, "M4935-02: mounting " + combined.Sum(t => t.Count).ToString() + " record(s) from " + combined.Length.ToString() + " table(s) ...");
            var results = await Workspace.Mount(combined);
            // Records each mounted path for unmounting at close and reports the results to the
            // mount manager.
            RegisterMountResult(results);
        }
        /// <summary>
        /// The lock covers only the set update; the trace is written only when the path is new to
        /// the set.
        /// </summary>
        private void RegisterMount(string colluri, string mountpath)
        {
            var changed = false;
            lock (_syncroot)
            {
                changed = _unmountlist.Add(mountpath);
            }
            if (changed)
            {
                Trace(ShowMount, "M4946-03: collection " + colluri.Quote() + " scheduled for unmounting.");
            }
        }
        private void RegisterMountResult(params MountTableResult[] results)
        {
            foreach (var result in results)
            {
                RegisterMount(result.CollectionURI, result.MountPath);
            }
            MountManager.Report(results);
        }

        /// <summary>
        /// Mounts the inventory at "@", creating it if needed, then installs groups, repository
        /// preferences, mount tables and the publication cache in that order. A failure from the
        /// mount, the group install, the mount tables or the publication cache faults the task, so
        /// the inventory becomes Unavailable; preference errors are only logged.
        /// </summary>
        private async Task<ICollectionManagerEntry> InventoryMountWork()
        {
            Trace(Verbose, "M4376-14: ++++ MOUNT INVENTORY +++++");
            var repo = Repository
                ?? throw new InvalidOperationException("E4375-14: default repository required.");
            var security = Security
                ?? throw new InvalidOperationException("E4375-15: default security required.");
            var location = DORLERIAWorkspace.BuildWorkspaceURI(security, Selector);
            // OfType<String> removes a null repository location, so the list ends up with zero or
            // one entry.
            var mountparams = new CollectionMountParameters
            {
                CreateIf = true,
                MountPath = "@",
                Security = Security,
                ConnectionString = Workspace.DefaultConnectionString,
                Repositories = new string[] { Repository.Location }.OfType<String>().ToList()
            };
            var entry = await Workspace.Mount(location, mountparams);
            // A missing inventory flag is only warned about; the mount still goes on.
            if (!entry.IsInventory)
            {
                Warning(true, "M4376-02: inventory collection flag expected.");
            }
            Trace(Verbose, "M4375-16: inventory " + entry.CollectionURI.Quote() + " mounted.");
            Trace(Verbose, "M4999-05: install user and default groups ...");
            InstallInventory(entry);
            Trace(Verbose, "M4936-06: install repository preferences ...");
            await InstallRepositoryPreferences();
            Trace(Verbose, "M4936-06: install mount-tables ...");
            await InstallMountTables(entry);
            Trace(Verbose, "M4936-06: install publication-cache ...");
            await InstallPublicationCache();
            Trace(Verbose, "M4376-14: ----- MOUNT INVENTORY -----");
            return entry;
        }
        /// <summary>
        /// Looks up the contact entry for the current user and registers it with the workspace
        /// trust; a failure is logged and swallowed.
        /// </summary>
        private async Task InstallTrust()
        {
            try
            {
                var user = await Workspace.ManifestCache.GetContactEntry(Security.UserName);
                Workspace.Trust.Register(user);
            }
            catch (Exception ex)
            {
                Warning(true, "W5001-08: @InstallTrust failed: " + ex.Message, ex);
            }
        }
        /// <summary>
        /// Enlists the default repository, stores its monitor status, raises a search priority
        /// below 1 to DefaultHomeSearchPriority, then enlists every repository in the stored
        /// settings. For example, a stored priority of 0 is replaced. Any error here is logged and
        /// the mount goes on.
        /// </summary>
        private async Task InstallRepositoryPreferences()
        {
            try
            {
                Workspace.Repositories.Enlist(Repository);
                var status = await Workspace.Repositories.GetMonitorStatus(Repository);
                await RepositoryPreferences.Update(status);
                var settings = await RepositoryPreferences.GetSettings(Repository);
                if (settings.SearchPriority < 1)
                {
                    await RepositoryPreferences.SetSearchPriority(Repository, DORLERIAWorkspace.DefaultHomeSearchPriority);
                    Trace(Verbose, "M4935-20: search priority adjusted for " + Repository.Location.Quote() + ".");
                }
                Workspace.Repositories.Enlist(await LookupRepositoryLocators());
            }
            catch (Exception ex)
            {
                Warning(true, "E4948-12: repository preferences installation error, ignored: " + ex.Message, ex);
            }
        }
        /// <summary>
        /// Turns every stored repository setting into a locator through RepositoryManager.Lookup,
        /// in the order of the settings.
        /// </summary>
        private async Task<IRepositoryLocator[]> LookupRepositoryLocators()
        {
            var settings = await RepositoryPreferences.GetSettings();
            return settings.Select(r => RepositoryManager.Lookup(r.Location)).ToArray();
        }
        /// <summary>
        /// Mounts the publication cache as a hidden collection at "~", creating it if needed, and
        /// records that path so close unmounts it.
        /// </summary>
        private async Task InstallPublicationCache()
        {
            var mp = new CollectionMountParameters
            {
                CreateIf = true,
                MountPath = "~",
                Security = Security,
                IsHidden = true,
            };
            await Workspace.Mount("dorleria:builtin:publication-cache", mp);
            RegisterMount("dorleria:builtin:publication-cache", mp.MountPath);
        }

        /// <summary>
        /// Services are disposed before anything is unmounted. Next, a snapshot of the recorded
        /// paths is taken under the lock and reversed, so the last mounted path is unmounted first.
        /// Finally, the inventory entry itself is unmounted.
        /// </summary>
        private async Task CloseWork(ICollectionManagerEntry entry)
        {
            Exception? error = null;
            Trace(ShowMount, "M4946-08: dispose services ...");
            CleanupServices();
            Task<Boolean>[] tasks;
            try
            {
                string[] list;
                lock (_syncroot) {
                    // Copying the set inside the lock lets unmounting run without holding it; for
                    // example, recorded paths a, b and c start unmounting as c, b, a.
                    list = _unmountlist.Reverse().ToArray();
                }
                // All unmount tasks are started before any is awaited, and WhenAll collects their
                // results.
                tasks = list.Select(e => Workspace.UnMount(e)).ToArray();
                Trace(ShowMount, "M4842-20: inventory unmounting " + tasks.Length.ToString() + " collection(s) ...", list.ToDebugString());
                var result = await Task.WhenAll(tasks);
                // Each unmount returns a success flag, so fewer true results than tasks means at
                // least one collection stayed mounted; this is logged as a warning only.
                if (result.Count(b => b) != tasks.Length)
                {
                    Warning(true, "W5110-03: inventory could not unmount all collections.");
                }
            }
            catch (Exception ex)
            {
                error = ex.PruneToSignificant();
                Warning(true, "W4842-21: inventory unmount failed: " + error.Message, error);
            }
            try
            {
                Trace(ShowMount, "M4946-06: unmounting inventory ...");
                await Workspace.UnMount(entry);
            }
            catch (Exception ex)
            {
                error = ex.PruneToSignificant();
                Warning(true, "W4946-05: inventory unmount failed: " + error.Message, error);
            }
            // Queued after both unmount steps whatever their outcome, so ProcessCloseComplete can
            // move Closing back to Initial.
            QueueEvent(new CloseCompleteEvent());
        }
        /// <summary>
        /// Registers the default groups first, then the entry's security context, through an
        /// installer on the inventory namespace.
        /// </summary>
        private void InstallInventory(ICollectionManagerEntry entry)
        {
            var installer = new InventoryInstaller(entry.FS);
            installer.RegisterDefaultGroups();
            installer.Register(entry.Security);
        }
    }
}
