/*
 * Exposes a replicated collection as a file system run by one event queue: public calls queue
 * events, registered handlers move the object through Initial, Mounting, Mounted, Disposing, Final
 * or Failed, and callers wait until a handler completes their event. Mounting sets up a namespace
 * on a pool task, and all file operations then use that namespace. Replicators, one per repository
 * locator, carry bind, push and pull, and change-set notices schedule a delayed push to all of
 * them. Modified streams report through a queue drained by one background worker, and disposal
 * closes replicators on its own thread before Final.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Resources;
using System.Runtime;
using System.Runtime.Serialization.Formatters;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DORLERIA;
using DORLERIA.Changes;
using DORLERIA.Interfaces;
using DORLERIA.Manifest;
using DORLERIA.Replication;
using DORLERIA.Replication.Data;
using DORLERIA.Streams;
using DORLERIA.Validation;
using Common;
using Common.Collections;
using Common.Configuration;
using Common.Data;
using Common.Stateful;
using Security;
using DORLERIA.Extensions;
using DORLERIA.Repositories;
using Common.Xml;
using DORLERIA.Diagnostics;
using Security.Context;
using DORLERIA.FileSystems;
using DORLERIA.Exceptions;

using System.Security.Cryptography;
using DORLERIA.Content;


namespace DORLERIA.FileSystems
{
    ///-------------------------------------------------------------------------------------------------
    /// <summary>   DORLERIA 4260 file system. </summary>
    ///-------------------------------------------------------------------------------------------------
    #region DORLERIA4260FileSystem

    public class DORLERIA4260FileSystem : StatefulObject, IFileSystemProjector, IFileSystemReplication, IDynamicContentSource
    {
        #region Private classes
        /// <summary>
        /// State entered by an accepted mount request; it keeps the triggering event so MountWork
        /// can read the container file and collection URI from it.
        /// </summary>
        class Mounting : StateBase
        {
            public DORLERIA4260FileSystem.MountEvent Trigger { get; }

            public Mounting(MountEvent trigger)
            {
                Trigger = trigger;
            }
        }

        /// <summary>
        /// State reached once MountWork has set up the namespace; the file system's IO property
        /// returns this namespace and throws in every other state.
        /// </summary>
        class Mounted : StateBase
        {
            public DORLERIA4260FileSystem.MountCompleteEvent E { get; }
            public INamespace IO { get { return E.NSIO; } }

            public Mounted(MountCompleteEvent e)
            {
                E = e; ;
            }
        }

        class Disposing : StateBase
        {
            public Disposing() { }
        }

        /// <summary>
        /// Error state; on entry its error is passed to the queued mount waiters.
        /// </summary>
        class Failed : StateBase
        {
            public Exception Error { get; }

            public Failed(Exception error)
            {
                Error = error;
            }
        }

        /// <summary>
        /// Waitable mount request; once accepted it is parked among the mount waiters and completes
        /// only when Mounted or Failed is entered.
        /// </summary>
        class MountEvent : WaitableEventBase
        {
            public string ContainerFile { get; }
            public string CollectionURI { get; }
            public string RepositoryURI { get; }

            public MountEvent(string localfile, string ruri, string colluri)
            {
                ContainerFile = localfile;
                RepositoryURI = ruri;
                CollectionURI = colluri;
            }
        }

        class MountCompleteEvent : EventBase
        {
            public INamespace NSIO { get; }

            public MountCompleteEvent(INamespace nsio)
            {
                NSIO = nsio;
            }
        }

        /// <summary>
        /// Status is a public field that the bind handler fills before completing the event, and
        /// callers read it after waiting. A null parameters argument is replaced by default
        /// ReplicationBindParameters, so the handler never sees null.
        /// </summary>
        class RepositoryBindEvent : WaitableEventBase
        {
            public IRepositoryLocator Repository { get; }
            public ReplicationBindParameters Parameters { get; }
            public CollectionPublisherStatus Status;

            public RepositoryBindEvent(IRepositoryLocator repository, ReplicationBindParameters parameters)
            {
                Repository = repository;
                Parameters = parameters ?? new ReplicationBindParameters();
            }
        }

        /// <summary>
        /// A null repository means a push to every current replicator; the push scheduled after a
        /// change-set notice is sent this way.
        /// </summary>
        class ReplicationPushEvent : WaitableEventBase
        {
            public IRepositoryLocator Repository { get; }

            public ReplicationPushEvent(IRepositoryLocator repository = null)
            {
                Repository = repository;
            }
        }

        class PushCompletedEvent : EventBase
        {
            public PushCompletedEvent()
            {
            }
        }

        /// <summary>
        /// The public Pull rejects a null repository, but the handler also accepts null and then
        /// pulls from all replicators.
        /// </summary>
        class ReplicationPullEvent : WaitableEventBase
        {
            public IRepositoryLocator Repository { get; }

            public ReplicationPullEvent(IRepositoryLocator repository)
            {
                Repository = repository;
            }
        }

        class RetransmitEvent : WaitableEventTaskBase<int>
        {
            public RetransmitEvent() { }
        }

        class ErrorEvent : EventBase
        {
            public Exception Error { get; }

            public ErrorEvent(Exception error)
            {
                Error = error;
            }
        }

        class ChangeSetInsertedEvent : EventBase
        {
            public ChangeSetInsertedEvent()
            {
            }
        }

        class ManifestChangedEvent : EventBase
        {
            public bool IsDeleted { get; }

            public ManifestChangedEvent(bool deleted)
            {
                IsDeleted = deleted;
            }
        }

        /// <summary>
        /// Carries a modified stream as its parameter and the stream's persisted locator as its
        /// result; the report worker completes it, not the dispatching handler.
        /// </summary>
        class ReportStreamEvent : WaitableEventTaskBase<DORLERIA4260Stream, IStreamLocator>
        {
            public ReportStreamEvent(DORLERIA4260Stream source) : base(source) { }
        }

        class DisposeEvent : WaitableEventBase
        {
            public DisposeEvent()
            {
            }
        }

        class DisposeCompletedEvent : EventBase
        {
            public DisposeCompletedEvent()
            {
            }
        }
        #endregion


        /// <summary>
        /// Mount events held until the namespace is ready or mounting fails.
        /// </summary>
        WaitableEventQueue<MountEvent> _mountwaiters = new WaitableEventQueue<MountEvent>();

        /// <summary>
        /// One replicator per repository locator. Every read or change takes a lock on this
        /// dictionary, because handlers, their async continuations, the unmount thread and public
        /// getters all reach it.
        /// </summary>
        Dictionary<IRepositoryLocator, IReplicator> _replications = new Dictionary<IRepositoryLocator, IReplicator>();

        WaitableEventQueue<DisposeEvent> _disposewaiters = new WaitableEventQueue<DisposeEvent>();

        /// <summary>
        /// Pending stream reports, always accessed under a lock on the queue itself; the handler
        /// enqueues, the worker dequeues, and entering Final fails what is left.
        /// </summary>
        WaitableEventQueue<ReportStreamEvent> _reportqueue = new WaitableEventQueue<ReportStreamEvent>();

        /// <summary>
        /// Wakes the report worker; it is set when a report lands in an empty queue and when
        /// disposing starts.
        /// </summary>
        AutoResetEvent _reportsignal = new AutoResetEvent(false);

        /// <summary>
        /// Background thread running ReportWorker; it is created in the constructor and started by
        /// the first report.
        /// </summary>
        Thread _reportthread;

        /// <summary>
        /// While set, change-set notices schedule no push; an all-replicator push clears it when it
        /// completes.
        /// </summary>
        bool _changesetinserted = false;

        /// <summary>
        /// Set by Dispose before the dispose event is queued; the report worker checks it on each
        /// wake-up and exits once it is set.
        /// </summary>
        bool _wasdisposed = false;


        public string ConnectionString { get; set; }
        public string CollectionName { get; set; }
        /// <summary>
        /// Read through IO4260, so it throws unless the object is Mounted.
        /// </summary>
        public string CollectionURI { get { return IO4260.URI; } }
        public IRepositoryLocator DefaultRepository { get; private set; }
        protected int ID { get; }
        /// <summary>
        /// Only the Mounted state carries a namespace; in any other state this throws
        /// InvalidOperationException naming the state.
        /// </summary>
        public INamespaceIO IO { get { return ((State as Mounted)?.IO) ?? throw new InvalidOperationException("E4260-05: namespace not available in state [" + State + "]."); } }
        protected DORLERIA4260Namespace IO4260 { get { return (DORLERIA4260Namespace)IO; } }
        protected IRepositoryManager Manager { get { return RepositoryManager.Instance; } }
        public DORLERIA4260Options Options { get; set; }
        /// <summary>
        /// Delay value passed to Timers.SetTimeout before the push that follows a change-set
        /// notice.
        /// </summary>
        protected double ReplicationAggregationInterval { get { return 1.0; } }
        /// <summary>
        /// Snapshot of the replicators taken under the dictionary lock, so callers can await them
        /// without holding it.
        /// </summary>
        private IReplicator[] Replicators { get { lock (_replications) return _replications.Values.ToArray(); } }
        protected IRepositoryLocator Repository { get; }
        /// <summary>
        /// Computed on each read as a new list of the bound repository locators.
        /// </summary>
        public RepositoryLocatorList RepositoryBindings { get { return GetRepositoryBindings(); } }
        protected ISecurityContext Security { get; }
        protected TimerScheduler Timers { get { return TimerScheduler.Instance; } }
        /// <summary>
        /// Uses the collection name when one is set and the numeric ID otherwise; for example, ID 7
        /// with no name gives dorleria:collection:7.
        /// </summary>
        public string URI { get { return "dorleria:collection:" + (CollectionName ?? ID.ToString()); } }
        public bool UseAggregation { get; }
        protected System.IServiceProvider WSBUS { get; }


        /// <summary>
        /// Accepts a mount only from Initial: it enters Mounting, whose entry starts MountWork, and
        /// parks the event so the caller stays blocked until Mounted or Failed. In any other state
        /// the event is completed at once with the error; for example, a second Mount while the
        /// first is still Mounting gets E4260-03.
        /// </summary>
        private void ProcessMount(MountEvent e)
        {
            bool waits = false;
            Exception error = null;

            try
            {
                if (State is Initial)
                {
                    SetState(new Mounting(e));
                    waits = _mountwaiters.Enqueue(e);
                }
                else
                {
                    throw new InvalidOperationException("E4260-03: cannot mount in state [" + State + "].");
                }
            }
            catch (Exception x)
            {
                error = x;
            }

            // waits is false when the state check threw or the waiter queue did not keep the
            // event; in both cases the caller is released here.
            if (!waits)
            {
                e.Complete(error);
            }
        }


        /// <summary>
        /// Completion from MountWork moves Mounting to Mounted, and entering Mounted releases the
        /// mount waiters; in any other state the event is only reported as unhandled.
        /// </summary>
        private void ProcessMountComplete(MountCompleteEvent e)
        {
            if (State is Mounting)
            {
                SetState(new Mounted(e));
            }
            else { ReportUnhandledEvent(e); }
        }


        /// <summary>
        /// Creates a replicator for the repository if none exists, then picks one mode: UnBind,
        /// else BindAsync when RefreshBinding is set, else SetupAsync. The handler is async void
        /// and returns at its first await, so the caller is released only by e.Complete at the end.
        /// A failure is wrapped in an ApplicationException that keeps the original as its inner
        /// exception.
        /// </summary>
        private async void ProcessRepositoryBind(RepositoryBindEvent e)
        {
            Exception error = null;
            IRepositoryLocator repository = e.Repository;

            try
            {
                // createif is true, so the result is never null, and an unbind with no registered
                // replicator still creates one first.
                var replicator = GetReplicator(repository, true);
                replicator.AllowCreate = e.Parameters.AllowCreate;

                if (e.Parameters.UnBind)
                {
                    e.Status = await replicator.UnBindAsync();
                    // An unbound replicator is dropped, so a later bind sets up a new one.
                    lock (_replications) _replications.Remove(repository);
                }
                else if (e.Parameters.RefreshBinding)
                {
                    e.Status = await replicator.BindAsync();
                }
                else
                {
                    e.Status = await replicator.SetupAsync();
                }

                Trace(ShowVerbose, "M4372-05: bind " + repository.Location.Quote() + " succeeded:", replicator.ToString(), e.Status.ToDebugString());
            }
            catch (Exception x)
            {
                error = new ApplicationException("E5154-06: DORLERIA repository " + repository.Location.Quote() + " bind operation failed.", x);
            }

            e.Complete(error);
        }


        /// <summary>
        /// Pushes to one named replicator, or to all of them when the repository is null. A named
        /// repository with no registered replicator fails with E4271-20 instead of creating one, so
        /// it has to be bound first. Errors are pruned, logged and passed to e.Complete.
        /// </summary>
        private async void ProcessReplicationPush(ReplicationPushEvent e)
        {
            Exception error = null;

            try
            {
                if (e.Repository == null)
                {
                    // A push without a repository goes to every replicator at once;
                    // PushCompletedEvent is queued only after all pushes finish and is what clears
                    // the change-set flag; a failed push still fails this event.
                    await Task.WhenAll(GetReplicators().Select((IReplicator r) => { return r.PushAsync(); })).ContinueWith((Task<ReplicationResult[]> r) => { QueueEvent(new PushCompletedEvent()); return r; }).Unwrap();
                }
                else
                {
                    IReplicator replicator = GetReplicator(e.Repository, false);

                    if (replicator != null)
                    {
                        await replicator.PushAsync();
                    }
                    else
                    {
                        throw new ArgumentException("E4271-20: DORLERIA collection " + CollectionName.Quote() + " replicator " + e.Repository.Location.Quote() + " was not found.");
                    }
                }
            }
            catch (Exception x)
            {
                x = x.PruneToSignificant();
                Warning(true, "W5015-07: DORLERIA collection " + CollectionName.Quote() + " replicator " + e.Repository?.Location.Quote() + " failed:", x);
                error = x;
            }

            e.Complete(error);
        }


        /// <summary>
        /// Clears the change-set flag after an all-replicator push, so the next change-set notice
        /// can schedule another push.
        /// </summary>
        private void ProcessPushCompleted(PushCompletedEvent e)
        {
            if (_changesetinserted)
            {
                _changesetinserted = false;
            }
        }


        /// <summary>
        /// Pulls from one replicator or from all of them. Only DORLERIACollectionReplicator
        /// instances can pull, so any other replicator type is skipped in the all case and rejected
        /// as not found when named.
        /// </summary>
        private async void ProcessRepositoryPull(ReplicationPullEvent e)
        {
            Exception error = null;

            try
            {
                if (e.Repository == null)
                {
                    // A pull without a repository pulls from every replicator at once, as a push
                    // does.
                    await Task.WhenAll(GetReplicators().OfType<DORLERIACollectionReplicator>().Select((DORLERIACollectionReplicator r) => { return r.PullAsync(); }));
                }
                else if (GetReplicator(e.Repository, false) is DORLERIACollectionReplicator dorleria)
                {
                    await dorleria.PullAsync();
                }
                else
                {
                    throw new ArgumentException("E4271-20: DORLERIA4260 replicator for " + e.Repository + " was not found.");
                }
            }
            catch (Exception x)
            {
                error = x;
            }

            e.Complete(error);
        }


        /// <summary>
        /// A change-set notice schedules a push to every replicator, but only when Mounted and the
        /// flag is clear; the timer is owned by this object, and leaving Mounted cancels it.
        /// </summary>
        private void ProcessChangeSetInserted(ChangeSetInsertedEvent e)
        {
            if (!_changesetinserted && State is Mounted)
            {
                // The timer callback only queues an event, so the push itself still runs on the
                // event queue.
                Timers.SetTimeout(this, ReplicationAggregationInterval, () => QueueEvent(new ReplicationPushEvent()));
            }
        }


        /// <summary>
        /// A deleted manifest is ignored; otherwise manifest.xml is read again and sent to the
        /// replicators.
        /// </summary>
        private void ProcessManifestChanged(ManifestChangedEvent e)
        {
            if (!e.IsDeleted)
            {
                ApplyManifest();
            }
        }


        /// <summary>
        /// Hands a stream report to the background worker and starts the thread on the first
        /// report. The signal is set only when the queue was empty before this enqueue, because the
        /// worker drains the whole queue each time it wakes. An AutoResetEvent holds one pending
        /// set, so a signal raised while the worker is busy is kept and at worst wakes it once to
        /// an empty queue.
        /// </summary>
        private void ProcessReportStream(ReportStreamEvent e)
        {
            if (!_reportthread.IsAlive)
            {
                _reportthread.Start();
            }
            var first = false;

            lock (_reportqueue)
            {
                first = _reportqueue.Count == 0;  // only if we are the first ... the worker is relaxed?
                _reportqueue.Enqueue(e);
            }

            if (first)
            {
                _reportsignal.Set();  // we are the first and the worker needs to be kicked off.
            }
        }


        /// <summary>
        /// Runs the retransmission request synchronously inside the handler and completes the event
        /// with any database error.
        /// </summary>
        private void ProcessRetransmit(RetransmitEvent e)
        {
            Exception error = null;

            try
            {
                ScheduleRetransmission();
            }
            catch (Exception x)
            {
                error = x;
            }

            e.Complete(error);
        }


        /// <summary>
        /// Reached after UnMountWork finishes; entering Final releases the dispose waiters and
        /// disposes the base object.
        /// </summary>
        private void ProcessDisposeCompleted(DisposeCompletedEvent e)
        {
            if (State is Disposing)
            {
                SetState(new StatefulObject.Final());
            }
            else { ReportUnhandledEvent(e); }
        }


        protected bool ShowVerbose { get { return ClassTrace.IsTraceEnabled(typeof(DORLERIANamespaceVerboseTraceFlag)); } }
        protected bool ShowStreamIO { get { return ClassTrace.IsTraceEnabled(typeof(DORLERIANamespaceIOTraceFlag)); } }
        protected bool ShowWarnings { get { return ClassTrace.IsTraceEnabled(typeof(DORLERIANamespaceWarningsTraceFlag)); } }
        protected override bool ShowEvents { get { return base.ShowEvents || ClassTrace.IsTraceEnabled(typeof(DORLERIANamespaceEventsTraceFlag)); } }


        /// <summary>
        /// Repository is the local "." locator. The report thread is a background thread, so it
        /// does not keep the process alive. Every event type gets its handler here, in the
        /// constructor.
        /// </summary>
        public DORLERIA4260FileSystem(ISecurityContext security = null, IServiceProvider wsbus = null, bool useaggregation = false)
        {
            ID = ObjectIDFactory.Allocate();
            _reportthread = new Thread(ReportWorker) { IsBackground = true };
            Repository = Manager.GetRepositoryLocator(".");
            this.Security = security;
            WSBUS = wsbus;
            UseAggregation = useaggregation;

            AddHandler<MountEvent>(ProcessMount);
            AddHandler<MountCompleteEvent>(ProcessMountComplete);
            AddHandler<RepositoryBindEvent>(ProcessRepositoryBind);
            AddHandler<ReplicationPushEvent>(ProcessReplicationPush);
            AddHandler<PushCompletedEvent>(ProcessPushCompleted);
            AddHandler<ReplicationPullEvent>(ProcessRepositoryPull);
            AddHandler<DisposeCompletedEvent>(ProcessDisposeCompleted);
            AddHandler<ChangeSetInsertedEvent>(ProcessChangeSetInserted);
            AddHandler<ManifestChangedEvent>(ProcessManifestChanged);
            AddHandler<ReportStreamEvent>(ProcessReportStream);
            AddHandler<RetransmitEvent>(ProcessRetransmit);
            AddHandler<DisposeEvent>(ProcessDispose);
            AddHandler<ErrorEvent>(ProcessError);
        }



        public override string ToString()
        {
            return GetType().Name + "(" + ID + ")";
        }


        protected void TraceChangeSet(ChangeSet cset, string message)
        { Trace(true, message, cset.ToDebugString()); }


        protected void Check(bool condition, string message = null)
        {
            if (!condition) { throw new ApplicationException(message ?? "M4262-11: file system check error."); }
        }


        /// <summary>
        /// Sets the disposed flag first, so the report worker stops at its next wake-up, then
        /// blocks until the dispose event completes. That happens when Final is entered, or at once
        /// if the state was neither Mounted nor Disposing. The call is refused while IsProcessing
        /// is true.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            _wasdisposed = true;
            Check(!IsProcessing);
            QueueEvent(new DisposeEvent()).Wait();
        }


        /// <summary>
        /// Each state entry starts its own work: Mounting runs MountWork on a pool task, Mounted
        /// and Failed release the mount waiters with success or with the error, and Disposing
        /// starts the unmount and wakes the report worker so it sees the disposed flag.
        /// </summary>
        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);

            if (snew is Mounting mounting)
            {
                Task.Factory.StartNew(() => { MountWork(mounting); });
            }
            else if (snew is Mounted)
            {
                _mountwaiters.Complete(null);
            }
            else if (snew is Failed f)
            {
                _mountwaiters.Complete(f.Error, null);
            }
            else if (snew is Disposing)
            {
                // UnMountWork waits up to 15 seconds on replicator Close tasks, and running it on
                // its own thread keeps that wait off the event handler.
                new Thread(UnMountWork).Start();
                _reportsignal.Set();
            }
            else if (snew is StatefulObject.Final)
            {
                // Dispose waiters are released before the base object is disposed, so Dispose
                // returns only after Final is reached; reports the worker left queued fail, so
                // their streams are not left waiting.
                _disposewaiters.Complete(null);
                lock (_reportqueue)
                {
                    _reportqueue.Complete(new ObjectDisposedException(ToString()));
                }
                base.Dispose(true);
            }
        }


        /// <summary>
        /// Leaving Mounted cancels the timers owned by this object, so a scheduled push does not
        /// fire during disposal or after a failure.
        /// </summary>
        protected override void OnExitState(StateBase sold)
        {
            base.OnExitState(sold);

            if (sold is Mounted)
            {
                Timers.CancelTimeout(this);
            }
        }


        /// <summary>
        /// From Mounted, the first dispose event starts Disposing; a dispose that arrives during
        /// Disposing only joins the waiters. From other states, such as Initial, Mounting or
        /// Failed, there is no unmount work: the object goes straight to Final and the event, never
        /// queued, is completed at once.
        /// </summary>
        private void ProcessDispose(DisposeEvent e)
        {
            var waits = false;

            if (State is Mounted)
            {
                waits = _disposewaiters.Enqueue(e);  // if we are first we need to start!
                SetState(new Disposing());
            }
            else if (State is Disposing)
            {
                waits = _disposewaiters.Enqueue(e);  // safety!
            }
            else
            {
                // SHOULD NOT OCCUR:
                SetState(new StatefulObject.Final());
            }

            if (!waits) { e.Complete(null); }
        }


        /// <summary>
        /// Logs the pruned error, with the connection string passed through HideSecrets, then
        /// enters Failed unless it is already there, so a second error does not run the Failed
        /// entry again.
        /// </summary>
        private void ProcessError(ErrorEvent e)
        {
            Exception error = e.Error.PruneToSignificant();

            Warning(true, "W4270-14: DORLERIA file-system failed in state [" + State + "]: " + error.Message, (new { cs = HideSecrets(ConnectionString), cn = CollectionName }).ToDebugString(), error);  // diagnostics only!

            if (!(State is Failed))
            {
                SetState(new Failed(error));
            }
        }


        ///-------------------------------------------------------------------------------------------------
        /// <summary>   This API supports DORLERIA4260. don't use unless you are prepared to BREAK DORLERIA4260. </summary>
        ///-------------------------------------------------------------------------------------------------
        public void Mount(string collectionuri, string repositoryuri = null, string localfile = null)
        {
            // Blocks until the mount event completes: after Mounted on success, otherwise with the
            // error from ProcessMount or from Failed. MountWork needs either a local file here or
            // a ConnectionString set beforehand.
            QueueEvent(new MountEvent(localfile, repositoryuri, collectionuri)).WaitAndValidate();
        }


        public IEnumerable<string> GetFiles(string pathspec)
        {
            // Like the other file operations, this goes through IO and so throws unless Mounted.
            return IO.GetFiles(pathspec);
        }


        public void CreateDirectory(string pathspec)
        {
            IO.CreateDirectory(pathspec);
        }


        ///-------------------------------------------------------------------------------------------------
        /// <summary>   Opens a file of the collection as a stream.</summary>
        ///
        /// <returns>   A System.IO.Stream </returns>
        ///-------------------------------------------------------------------------------------------------
        public System.IO.Stream OpenFile(string pathspec, System.IO.FileMode mode = System.IO.FileMode.OpenOrCreate, System.IO.FileAccess access = System.IO.FileAccess.ReadWrite)
        {
            // The path is split into segments; the read asks for the object itself only (depth 0)
            // and takes the last returned element as its stats.
            string[] names = TranslatePath(pathspec);
            ReadOptions options = new ReadOptions() { IncludeSelf = true, MaximumDepth = 0, Path = names };
            Change stats = (IO.Read(options).Elements)?.LastOrDefault();

            // A directory is treated as absent, so opening a directory path behaves like opening a
            // missing file.
            if ((stats?.Kind ?? Template.file) == Template.directory)
            {
                stats = null;
            }

            // With no file, only modes that may create one go on, with a null locator: CreateNew,
            // Create, OpenOrCreate and Append. Open and Truncate throw FileNotFoundException.
            if (stats == null)
            {
                switch (mode)
                {
                    case FileMode.CreateNew:
                    case FileMode.Create:
                    case FileMode.OpenOrCreate:
                    case FileMode.Append:
                        break;

                    default:
                        throw new FileNotFoundException("E4301-02: file " + pathspec.Quote() + " not found.");
                };
            }
            else if (stats.Kind.CanHaveContent())
            {
            }
            else
            {
                // An existing object whose kind cannot carry content cannot be opened as a stream.
                throw new FileNotFoundException("E4275-56: object has no associated content.");
            }

            // Null when stats is null or its content yields no usable locator; the stream then
            // starts without existing content.
            var locator = ExtractStreamLocator(stats);

            // For an existing file, CreateNew fails. Create drops both the locator and the stats,
            // so new content is written without the old incarnation. Truncate drops only the
            // locator and keeps the stats, and with them the file's incarnation and bindings.
            if (stats != null)
            {
                switch (mode)
                {
                    case FileMode.CreateNew:
                        throw new ApplicationException("E4301-03: file exists.");

                    case FileMode.Create:
                        locator = null;
                        stats = null;
                        break;

                    case FileMode.Truncate:
                        locator = null;
                        break;

                    default:
                        break;
                };
            }

            // Any access without the Write flag opens read-only: FileAccess.Read gives true,
            // ReadWrite gives false.
            bool isreadonly = (access & FileAccess.Write) == 0;
            // Bindings come from the stats' binding source and are null for a new or recreated
            // file.
            RepositoryLocatorList bindings = ConvertRepositoryBindings(stats);
            DORLERIA4260Stream stream = new DORLERIA4260Stream(this, names, locator, isreadonly, bindings, stats);

            // Append starts writing at the current end of the content.
            if (mode == FileMode.Append)
            {
                stream.Position = stream.Length;
            }

            return stream;
        }


        /// <summary>
        /// Opens stored content as a read-only stream with no path, stats or bindings; content
        /// whose source yields no locator is rejected.
        /// </summary>
        Stream IDynamicContentSource.OpenContent(IStreamContent content)
        {
            DORLERIA4260Stream stream;
            IStreamLocator locator = ExtractStreamLocator(content);

            if (locator != null)
            {
                stream = new DORLERIA4260Stream(this, null, locator, true, null, null);
            }
            else
            {
                throw new ArgumentException("E4343-12: content unavailable.");
            }

            return stream;
        }


        ///-------------------------------------------------------------------------------------------------
        /// <summary>   Deletes the given pathspec. </summary>
        ///-------------------------------------------------------------------------------------------------
        public void Delete(string pathspec)
        {
            // Only files and directories produce a delete change set. An object already of kind
            // delete is a no-op, the root and other kinds throw, and a missing object throws
            // FileNotFoundException.
            bool needsdelete = false;
            var stat = IO.GetStats(pathspec);

            if (stat != null)
            {
                switch (stat.Kind)
                {
                    case Template.file:
                    case Template.directory:
                        needsdelete = true;
                        break;

                    case Template.delete:
                        break;

                    case Template.root:
                        throw new ApplicationException("E4275-03: collection root cannot be deleted, use unmount.");

                    default:
                        throw new ApplicationException("E4275-03: object cannot be deleted.");
                }
            }
            else
            {
                throw new FileNotFoundException("E4275-02: object " + pathspec.Quote() + " was not found.");
            }

            if (needsdelete)
            {
                var cset = ChangeSetFactory.CreateChangeSet().WithElement(ChangeSetFactory.Delete(pathspec));

                cset = IO.Write(cset);
            }
        }


        public Change Stats(string pathspec)
        {
            return IO.GetStats(pathspec);
        }


        ///-------------------------------------------------------------------------------------------------
        /// <summary>   Unmounts this object. This is just a conveninte/aliased method for Dispose. </summary>
        ///-------------------------------------------------------------------------------------------------
        public void UnMount()
        {
            Dispose();
        }


        /// <summary>
        /// Takes the status from the namespace and fills in, for each publication, the state of the
        /// replicator registered for its repository URI.
        /// </summary>
        public CollectionReplicationStatus GetReplicationStatus()
        {
            IRepositoryLocator locator;
            CollectionReplicationStatus status = IO4260.GetReplicationStatus();

            if (status.Publications != null)
            {
                foreach (var pub in status.Publications)
                {
                    IReplicator replicator;
                    // The URI is turned into a locator to key into _replications, so a match needs
                    // a locator equal to the one used at bind time.
                    locator = Manager.GetRepositoryLocator(pub.RepositoryURI);

                    lock (_replications)
                    {
                        _replications.TryGetValue(locator, out replicator);
                    }

                    // A publication without a live replicator is reported as Unavailable and not
                    // enabled; only a Ready replicator counts as enabled.
                    pub.State = (replicator == null ? ReplicatorState.Unavailable : replicator.GetReplicatorState());
                    pub.IsEnabled = pub.State == ReplicatorState.Ready;
                }
            }

            return status;
        }


        ///-------------------------------------------------------------------------------------------------
        /// <summary>
        /// This API supports the DORLERIA4260 file system. Binds a repository locator against the current collection
        /// . This endpoint is only used by administrative processes or the bootstrap process.
        /// </summary>
        ///-------------------------------------------------------------------------------------------------
        public CollectionPublisherStatus BindToRepository(IRepositoryLocator repository, ReplicationBindParameters parameters = null)
        {
            // Blocks until the bind handler completes; Status is the value the handler stored on
            // the event before completing it.
            var e = QueueEvent(new RepositoryBindEvent(repository, parameters)).WaitAndValidate();
            return e.Status;
        }


        ///-------------------------------------------------------------------------------------------------
        /// <summary>   Push this object. </summary>
        ///-------------------------------------------------------------------------------------------------
        public void Push(IRepositoryLocator repository)
        {
            // A null repository falls back to DefaultRepository and the local "." repository is
            // rejected; the call then blocks until the push handler completes the event.
            Check(!IsProcessing);
            repository = repository ?? DefaultRepository;
            Check(repository != null, "E4298-06: no repository specified.");
            Check(!IsLocalRepository(repository), "E4298-05: remote repository required.");
            QueueEvent(new ReplicationPushEvent(repository)).WaitAndValidate();
        }


        ///-------------------------------------------------------------------------------------------------
        /// <summary>   Pulls from the given repository.</summary>
        ///
        /// <param name="repository">   The repository. </param>
        ///-------------------------------------------------------------------------------------------------
        public void Pull(IRepositoryLocator repository)
        {
            // Unlike Push, there is no default repository and no local check; a null repository
            // fails with the generic check message.
            Check(!IsProcessing);
            Check(repository != null, null);
            QueueEvent(new ReplicationPullEvent(repository)).WaitAndValidate();
        }


        public void Synchronize(IEnumerable<string> uris)
        {
            // Blocks on the async synchronization without allowing repositories to be created.
            SynchronizeAsync(uris, false).Wait();
        }


        ///-------------------------
        /// async:
        ///-------------------------


        ///-------------------------------------------------------------------------------------------------
        /// <summary>
        /// This API supports the DORLERIA4260 file system. This endpoint processes and completes when the operation
        /// is performed or fails. The queue may however not be empty after the task completes as a push
        /// operation does not wait for network operations to complete.
        /// </summary>
        ///-------------------------------------------------------------------------------------------------
        public async Task<CollectionPublisherStatus> BindToRepositoryAsync(IRepositoryLocator repository, ReplicationBindParameters parameters = null)
        {
            // Awaits the same bind event through QueueEventAsync instead of blocking a thread.
            var e = await QueueEventAsync(new RepositoryBindEvent(repository, parameters));
            return e.Status;
        }


        public async Task PushAsync(IRepositoryLocator repository)
        {
            // Unlike Push, there is no local or null check; a null with no DefaultRepository
            // becomes a push to every replicator.
            repository = repository ?? DefaultRepository;
            await QueueEventAsync(new ReplicationPushEvent(repository));
        }


        public Task PullAsync(IRepositoryLocator repository)
        {
            // A null repository pulls from every DORLERIACollectionReplicator.
            return QueueEventAsync(new ReplicationPullEvent(repository));
        }


        /// <summary>
        /// Gathers the given URIs and those of all current publications into one ordered set of
        /// locators, drops the non-remote ones and synchronizes each concurrently. Errors are
        /// combined and logged, and the call throws only when every task failed. With no remote
        /// repository it does nothing.
        /// </summary>
        public async Task SynchronizeAsync(IEnumerable<string> uris, bool allowcreate = false)
        {
            Exception error = null;
            var status = GetReplicationStatus();
            var ensemble = new OrderedSet<IRepositoryLocator>();

            // A locator equal to one already added is not added again, so a repository both passed
            // in and published is synchronized once.
            if (uris != null) { ensemble.AddRange(uris.Select((string r) => { return Manager.GetRepositoryLocator(r); })); }
            if (status.Publications != null) foreach (var p in status.Publications) { ensemble.Add(Manager.GetRepositoryLocator(p.RepositoryURI)); }
            ensemble.RemoveWhere((IRepositoryLocator r) => { return !RepositoryUriValidator.IsRemoteRepository(r.Location); });

            if (0 < ensemble.Count)
            {
                Trace(ShowVerbose, "M4376-07: synchronize " + ensemble.Count + " repositories ...", ensemble.Select((IRepositoryLocator e) => e.Location).ToSeparatorList("\n"));
                // ToArray starts all synchronizations at once and keeps the tasks, so their faults
                // can be inspected after WhenAll.
                var tasks = ensemble.Select((IRepositoryLocator r) => { return SynchronizeAsync(r, allowcreate); }).ToArray();

                Trace(ShowVerbose, "M4496-09: waiting for synchronization ...");

                try
                {
                    await Task.WhenAll(tasks);
                }
                catch (Exception)
                {
                    // only to aggregate errors in replicator and file synchronization ...
                    error = tasks.Select((Task t) => { return t.Exception; }).OfType<Exception>().CombineToOne();
                    Warning(true, "W5175-07: DORLERIA collection " + CollectionName.Quote() + " synchronization completed with errors:", error);
                }

                // Partial failure counts as success: with 3 repositories, 1 failure passes with a
                // warning, while 3 failures throw E5175-08 carrying the combined error.
                if (!SynchronizeAssess(tasks))
                {
                    throw new CollectionSynchronizationException("E5175-08: DORLERIA collection " + CollectionName.Quote() + " synchronization failed:", error);
                }
                else { Trace(ShowVerbose, "M4376-08: synchronize completed."); }
            }
        }


        /// <summary>
        /// Counts the tasks that neither faulted nor were cancelled. The result is true for an
        /// empty array or when at least one task passed; for example, 0 of 2 passed gives false.
        /// </summary>
        bool SynchronizeAssess(Task[] tasks)
        {
            int total = tasks.Length;
            int passed = tasks.Count((Task t) => { return !(t.IsFaulted || t.IsCanceled); });
            return total == 0 || 0 < passed;
        }


        /// <summary>
        /// Bind, pull and push run in that order for one repository; if a step's task faults, await
        /// rethrows and the later steps do not run.
        /// </summary>
        public async Task SynchronizeAsync(IRepositoryLocator locator, bool allowcreate = false)
        {
            await BindToRepositoryAsync(locator, new ReplicationBindParameters() { AllowCreate = allowcreate });
            await PullAsync(locator);
            await PushAsync(locator);
        }

        ///-------------------------------------------------------------------------------------------------
        /// <summary>   Asynchronously requests a retransmission of the unconfirmed replication events.</summary>
        ///-------------------------------------------------------------------------------------------------
        public Task Retransmit()
        {
            // Returns the event's Task instead of waiting, so the caller decides whether to await
            // the stored-procedure call.
            var wait = this.QueueEvent(new RetransmitEvent());
            return wait.Task;
        }


        /// <summary>
        /// Runs on a pool task outside the event queue and reports back only by queuing events:
        /// MountCompleteEvent with the set-up namespace, or ErrorEvent, which moves the object to
        /// Failed and releases the mount waiters with the error.
        /// </summary>
        void MountWork(Mounting mounting)
        {
            MountEvent trigger = mounting.Trigger;
            string containerfile = trigger.ContainerFile;
            string collectionuri = trigger.CollectionURI;

            try
            {
                // Needs a container file from the mount call or a ConnectionString set on this
                // object; a failed check lands in the catch below.
                Check(containerfile != null || ConnectionString != null, "E4273-11: DORLERIA4260 container-file or connection-string required.");

                if (this.Security == null)
                {
                    Warning(ShowVerbose, "W4319-02: collection " + collectionuri.Quote() + " mounting with NO security.");
                }

                DORLERIA4260Namespace nsio = new DORLERIA4260Namespace(this, collectionuri, containerfile, this.Security, Options);
                nsio.ConnectionString = ConnectionString;

                if (ConnectionString != null)
                {
                    Trace(ShowVerbose, "M4297-21: using database " + HideSecrets(ConnectionString).Quote() + " ...");
                }

                // When the service provider offers a progress sink, the namespace's progress
                // reports are forwarded to it.
                if (WSBUS.TryGetService(out IProgressReportingSink reporting))
                {
                    nsio.Progress += (object sender, ProgressReportEventArgs args) => { reporting.Report(sender, args); };
                }

                // Setup has to succeed before the completion event is queued, so the namespace
                // becomes visible through IO only once it is ready.
                nsio.Setup();
                QueueEvent(new MountCompleteEvent(nsio));
            }
            catch (Exception x)
            {
                Warning(true, "W5027-01: collection " + collectionuri.Quote() + " mount failed [" + x.GetType().Name + "]:", (new { cf = trigger.ContainerFile, cs = HideSecrets(ConnectionString) }).ToDebugString(), x);
                QueueEvent(new ErrorEvent(x));
            }
        }


        /// <summary>
        /// Takes the replicators out of the dictionary under its lock, so later lookups find none,
        /// then waits up to 15000 ms for all Close tasks; a timeout is only logged.
        /// DisposeCompletedEvent is queued after the try, so Final is reached even if closing or
        /// disposing throws.
        /// </summary>
        void UnMountWork()
        {
            try
            {
                IReplicator[] replicators;

                lock (_replications)
                {
                    replicators = _replications.Values.ToArray();
                    _replications.Clear();
                }

                if (!Task.WaitAll(replicators.Select((IReplicator r) => { return r.Close(); }).ToArray(), 15000))
                {
                    Warning(true, "W4920-10: waiting for replicator tasks timed out.");
                }

                Trace(ShowVerbose, "M4377-09: unmount completed.");

                foreach (var replicator in replicators)
                {
                    // Each replicator is disposed after the wait, whether or not its Close
                    // finished.
                    replicator.Dispose();
                }
            }
            catch (Exception x)
            {
                Warning(true, "E4375-25: replicator unmount PUSH error.", x);
            }

            QueueEvent(new DisposeCompletedEvent());
        }



        /// <summary>
        /// Loops on the signal. On each wake it exits if disposal has begun; otherwise it dequeues
        /// and processes reports until the queue is empty, then waits again. Reports are processed
        /// one at a time in queue order, and each outcome goes to its event.
        /// </summary>
        void ReportWorker()
        {
            ReportStreamEvent e;
            WaitableContext waitables = new WaitableContext(true, this);

            Trace(ShowVerbose, "M5099-13: DORLERIA report worker starting ...");

            try
            {
                while (_reportsignal.WaitOne())
                {
                    // Entering Disposing sets the signal after UnMountWork starts, so the worker
                    // wakes here, sees the flag and leaves; reports still queued at that point are
                    // not processed but failed on entering Final.
                    if (this._wasdisposed)
                    {
                        break;
                    }

                    while (true)
                    {
                        lock (_reportqueue)
                        {
                            // Only the dequeue is under the lock; the report runs outside it, so
                            // the handler can keep enqueuing.
                            e = (0 < _reportqueue.Count) ? _reportqueue.Dequeue() : null;
                        }

                        if (e != null)
                        {
                            Exception error = null;

                            try
                            {
                                // Result blocks until the write finishes; a failure arrives here
                                // wrapped in an AggregateException and is passed to e.Complete.
                                e.Result = ReportStreamWork(e.Parameters).Result;
                            }
                            catch (Exception x)
                            {
                                error = x;
                            }

                            e.Complete(error);
                            continue;
                        }

                        // An empty queue ends the drain, and the outer loop waits for the next
                        // signal.
                        break;
                    }
                }
            }
            catch (Exception x)
            {
                Warning(true, "W5099-13: DORLERIA report worker error: " + x.Message, x);
            }
            finally
            {
                waitables.Dispose();
            }

            Trace(ShowVerbose, "M5099-13: DORLERIA report worker terminated.");
        }


        /// <summary>
        /// Called by a stream to report its modification; the returned task ends with the persisted
        /// locator once the worker has written it.
        /// </summary>
        internal Task<IStreamLocator> ReportStream(DORLERIA4260Stream source)
        {
            var e = QueueEvent(new ReportStreamEvent(source));
            return e.Task;
        }


        /// <summary>
        /// Requires a modified stream with a path. Content under a non-persistent locator is first
        /// written to the bound repositories, and the persistent locator returned replaces it. The
        /// file change built from the path and locator is written to the namespace as a one-element
        /// change set.
        /// </summary>
        internal async Task<IStreamLocator> ReportStreamWork(DORLERIA4260Stream source)
        {
            Check(source.WasModified, "E4279-09: DORLERIA4260 stream was not modified.");
            Check(source.PathSegments != null, "E4343-13: DORLERIA4260 stream has not path.");
            IStreamLocator locator = source.Locator;

            Trace(ShowStreamIO, "M4298-12: DORLERIA stream [" + source + "] was modified, locator [" + locator?.ToString() + "]" + (locator.IsPersistent ? " (persistent)" : "") + ":", locator.ToDebugString(), Common.Log.GetStackTrace());

            if (!locator.IsPersistent)
            {
                // The writer targets the file system's current bindings, taken from the registered
                // replicators.
                locator = await Manager.GetWriter(this.RepositoryBindings).WriteAsync(locator);
                Trace(ShowStreamIO, "M4262-30: DORLERIA stream [" + source + "] locator [" + locator?.ToString() + "] persisted:", locator.ToDebugString());
            }

            Change modified = ConvertToChange(source.PathSegments, locator);

            var stat = source.OriginalStats;
            // Only streams opened from existing stats carry an incarnation; new files and files
            // opened with FileMode.Create have none.
            if (stat != null) { modified = modified.WithIncarnation(stat.Incarnation); }

            ChangeSet cset = ChangeSetFactory.CreateChangeSet().WithElement(modified);
            cset = IO.Write(cset);
            Trace(ShowStreamIO, "M4262-25: DORLERIA stream " + locator.ContentKey.To20String() + " write to " + source.PathSegments.ToPath().Quote() + ":", cset.ToDebugString(), locator.ToDebugString());
            return locator;
        }


        /// <summary>
        /// Builds a nested change from the path segments, innermost first. For names [docs, a,
        /// b.txt] it makes a file change named b.txt with the content, then calls PrependPath with
        /// a and then docs. names needs at least one segment, since First throws on an empty
        /// sequence.
        /// </summary>
        private Change ConvertToChange(string[] names, IStreamLocator locator)
        {
            Check(locator.ContentKey != null, "E4262-35: locator content-key required.");
            IEnumerable<string> distal = names.Cast<string>().Reverse();
            Change parent;

            IStreamContent content = new DORLERIA4260Content(this, locator);
            parent = ChangeSetFactory.File(distal.First());
            parent = parent.WithContent(content);

            foreach (var n in distal.Skip(1))
            {
                parent = parent.PrependPath(n);
            }

            return parent;
        }


        /// <summary>
        /// Both notices only queue events, so the caller returns at once and the handling runs on
        /// the event queue.
        /// </summary>
        internal void OnChangeSetInserted(ChangeSet cset)
        {
            QueueEvent(new ChangeSetInsertedEvent());
        }


        internal void OnManifestChanged(ChangeSet cset, bool deleted)
        {
            QueueEvent(new ManifestChangedEvent(deleted));
        }


        /// <summary>
        /// Returns the replicator for a locator; when createif is true and none exists, it creates
        /// and registers one, and with createif false a missing entry gives null. It requires
        /// IsProcessing to be true.
        /// </summary>
        IReplicator GetReplicator(IRepositoryLocator locator, bool createif)
        {
            if (locator == null) { throw new ArgumentNullException(nameof(locator)); }
            Check(IsProcessing);
            IReplicator replicator;

            lock (_replications)
            {
                if (!_replications.TryGetValue(locator, out replicator) && createif)
                {
                    CollectionReplicationParameters pars = new CollectionReplicationParameters();
                    pars.Repository = locator;
                    pars.Security = Security;
                    pars.WSBUS = WSBUS;
                    pars.UseAggregation = UseAggregation;
                    // The replicator is built over the mounted namespace, so creating one also
                    // requires Mounted.
                    replicator = new DORLERIACollectionReplicator(IO4260, pars);
                    _replications.Add(locator, replicator);
                }
            }

            return replicator;
        }


        IReplicator[] GetReplicators()
        {
            lock (_replications)
            {
                return _replications.Values.ToArray();
            }
        }


        ///-------------------------------------------------------------------------------------------------
        /// <summary>   Requests a scheduled restransmission through the DORLERIA_P_ReplicationControl
        ///             procedure.</summary>
        ///-------------------------------------------------------------------------------------------------
        private void ScheduleRetransmission()
        {
            // The procedure runs once with the collection URI and the retransmit action; the using
            // block then disposes the command context.
            using (DbCommandContext context = new DbCommandContext(IO4260.GetConnection(), true))
            {
                context.PrepareProcedure("DORLERIA_P_ReplicationControl");
                context.AddParameter("CollectionURI", CollectionURI);
                context.AddParameter("Action", "retransmit");
                context.Command.ExecuteNonQuery();
            }
        }


        /// <summary>
        /// Reads manifest.xml from the collection itself through OpenFile; any error in opening or
        /// parsing is logged and gives null.
        /// </summary>
        private IPublicationManifest ReadManifest()
        {
            IPublicationManifest manifest;

            try
            {
                using (Stream stream = OpenFile("manifest.xml", FileMode.OpenOrCreate, FileAccess.ReadWrite))
                {
                    manifest = XmlManifestFactory.Read(stream);
                }
            }
            catch (Exception x)
            {
                Warning(true, "W4964-01: manifest read error, ignored: " + x.Message, x);
                manifest = null;
            }

            return manifest;
        }


        /// <summary>
        /// Reads the manifest synchronously inside the handler, then sends it to a snapshot of the
        /// replicators; a null manifest only logs a warning.
        /// </summary>
        private async void ApplyManifest()
        {
            var manifest = ReadManifest();

            if (manifest != null)
            {
                // The manifest goes to every current replicator at once; this method is async
                // void, so failures here do not reach the event and are only logged.
                try
                {
                    await Task.WhenAll(Replicators.Select((IReplicator r) => { return r.SetManifest(manifest); }));
                }
                catch (Exception x)
                {
                    Warning(true, "W4966-13: manifest apply error, ignored: " + x.Message, x);
                }
            }
            else { Warning(true, "W4966-12: manifest unavailable."); }
        }


        private string[] TranslatePath(string pathspec)
        {
            return PathBuilder.Parse(pathspec).ToArray();
        }


        ///-------------------------------------------------------------------------------------------------
        /// <summary>   Extract a locator from a Change object given as EXPLICIT argument! Used to locate
        ///             the stream associated with a Change known to be the NAMED FILE (stats) to open.
        ///             </summary>
        ///
        /// <param name="stats"></param>
        ///
        /// <returns>   The locator. </returns>
        ///-------------------------------------------------------------------------------------------------
        private IStreamLocator ExtractStreamLocator(Change stats)
        {
            // Null stats give null without a warning; stats whose content is not an IStreamContent
            // log a warning when warnings are traced, and also give null.
            IStreamLocator locator = null;

            if (stats != null)
            {
                if (stats.Content is IStreamContent content)
                {
                    locator = ExtractStreamLocator(content);
                }
                else { Warning(ShowWarnings, "W4262-08: stream locator unavailable [" + (stats?.ToString()) + "]."); }
            }

            return locator;
        }


        /// <summary>
        /// Accepts only a source that starts with "~": the rest is Base32-decoded and deserialized,
        /// and the locator must be persistent and have a content key, or Check throws. Any other or
        /// missing source logs a warning and gives null, which OpenFile treats as no content and
        /// OpenContent rejects.
        /// </summary>
        private IStreamLocator ExtractStreamLocator(IStreamContent content)
        {
            IStreamLocator locator = null;
            string source = content.Source;

            if (source != null)
            {
                if (source.StartsWith("~"))
                {
                    var bytes = Base32Encoding.GetBytes(source.Substring(1));
                    locator = new LocatorSerializer().Deserialize(bytes);
                    Check(locator.IsPersistent);
                    Check(locator.ContentKey != null);
                }
                else { Warning(true, "W4343-10: stream content source was not accepted.", source); }
            }
            else { Warning(true, "W4343-11: stream content source was not specified."); }

            return locator;
        }


        ///-------------------------------------------------------------------------------------------------
        /// <summary>   Determine of the specified repsitory LOCATOR is the LOCAL REPOSITORY. We use "." as
        ///             an alias when no repository is specified.</summary>
        ///-------------------------------------------------------------------------------------------------
        private bool IsLocalRepository(IRepositoryLocator argument)
        {
            // Compares only the location text against the "." alias that the constructor uses for
            // the local repository.
            return "." == argument.Location;
        }


        /// <summary>
        /// Wraps the queued event's async result in a task whose end step runs WaitAndValidate on
        /// the event; its T result becomes the task's result, which lets callers read fields such
        /// as Status.
        /// </summary>
        private Task<T> QueueEventAsync<T>(T e) where T : WaitableEventBase
        {
            var task = QueueEvent(e);
            return Task.Factory.FromAsync(task, (IAsyncResult _) => e.WaitAndValidate());
        }


        private RepositoryLocatorList GetRepositoryBindings()
        {
            RepositoryLocatorList locators;

            lock (_replications)
            {
                // The keys are copied under the lock, so the list is not affected by later binds
                // or unbinds.
                locators = new RepositoryLocatorList(_replications.Select(r => r.Key));
            }

            return locators;
        }


        /// <summary>
        /// Accepts a sequence of URIs, a binding source, or a Change, whose BindingSource is
        /// converted recursively. Null gives null, and anything else logs a warning and gives null;
        /// a single string is not a sequence of strings and so falls to the warning.
        /// </summary>
        private RepositoryLocatorList ConvertRepositoryBindings(object argument)
        {
            RepositoryLocatorList bindings = null;

            if (argument != null)
            {
                if (argument is IEnumerable<string> uris)
                {
                    bindings = new RepositoryLocatorList(RepositoryManager.Lookup(uris));
                }
                else if (argument is IRepositoryBindingSource binder)
                {
                    bindings = binder.GetRepositories();
                }
                else if (argument is Change change)
                {
                    return ConvertRepositoryBindings(change.BindingSource);
                }
                else
                {
                    Warning(true, "W5016-12: repository binding argument [" + argument + "] was not accepted.");
                }
            }

            return bindings;
        }


        /// <summary>
        /// Parses the connection string and masks the Password and Pwd values with five asterisks,
        /// keeping the other pairs; DbConnectionStringBuilder matches these keys regardless of
        /// case. If the text does not parse, only "(hidden)" is returned, so none of it is logged.
        /// </summary>
        private static string HideSecrets(string connectionstring)
        {
            if (connectionstring == null) { return null; }

            try
            {
                var builder = new System.Data.Common.DbConnectionStringBuilder() { ConnectionString = connectionstring };

                foreach (var key in new[] { "Password", "Pwd" })
                {
                    if (builder.ContainsKey(key)) { builder[key] = "*****"; }
                }

                return builder.ConnectionString;
            }
            catch (Exception)
            {
                return "(hidden)";
            }
        }
    }

	#endregion
}
