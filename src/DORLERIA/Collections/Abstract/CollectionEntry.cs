/*
 * Manages the lifecycle of one mounted collection as an event-driven state machine: callers queue
 * events such as acquire and dispose, and registered handlers move the entry between state
 * objects. The constructor validates the URI and registers the error and dispose handlers.
 * WithParameters must run before the presentation path and security context are first read,
 * because both are computed lazily and then fixed. Disposal runs DisposeEvent, then Disposing,
 * then DisposeCompletedEvent, then Final, and dispose requests held in the waiter queue are
 * completed on entering Final. Derived entries supply the projector, locality and acquire
 * handling.
 */
using System;
using System.Threading.Tasks;

using Common;
using Common.Stateful;

using global::Security.Context;

using DORLERIA.FileSystems;
using DORLERIA.Collections.Data;
using DORLERIA.Diagnostics;
using DORLERIA.Interfaces;

namespace DORLERIA.Collections.Abstract
{
    internal abstract class CollectionEntry : StatefulObject, ICollectionManagerEntry, ICollectionHost
    {
        /// <summary>
        /// Resolved once by ValidateFileName on the first read of PresentationPath; later parameter
        /// changes do not alter it.
        /// </summary>
        private readonly Lazy<string[]> _filename;
        /// <summary>
        /// Resolved once from Parameters.Security by ValidateSecurityContext on the first read of
        /// Security.
        /// </summary>
        private readonly Lazy<ISecurityContext> _security;
        /// <summary>
        /// Holds DisposeEvents that arrive before Final; they are completed together when the Final
        /// state is entered.
        /// </summary>
        private readonly WaitableEventQueue<DisposeEvent> _disposewaiters;
        /// <summary>
        /// Parsed in the constructor, so it is always absolute; CollectionURI and the default
        /// presentation path use its string form.
        /// </summary>
        private readonly Uri _collectionuri;

        public abstract bool IsLocal { get; }
        public virtual ISecurityContext Author { get; } = null;
        public CollectionCachingStatus CachingStatus { get; internal set; }
        /// <summary>
        /// Derived entries return false to make WithParameters throw instead of replacing the
        /// parameters.
        /// </summary>
        protected virtual bool CanModifyParameters => true;
        public ICollectionPresenter Collections { get; }

        public string CollectionURI => _collectionuri.ToString();

        public string FileName => PresentationPath.ToPath();

        public virtual IFileSystemProjector FS => null;

        public int ID { get; }

        public bool IsDefaultApplication => Parameters.IsDefaultApplication;

        public bool IsDefaultDocument => Parameters.IsDefaultDocument;

        /// <summary>
        /// Constant false; it does not depend on state or parameters.
        /// </summary>
        public bool IsDeletePending => false;

        public bool IsHidden => Parameters.IsHidden;

        public bool IsInventory => FileName == "@";

        /// <summary>
        /// A Ready instance can only be built from a Synchronizing one, which is built from a
        /// RawMounted one, and all three carry the same projector.
        /// </summary>
        public bool IsReady => State is Ready;

        public bool IsMounting => State is Mounted;

        public bool IsPersistent => Parameters.IsPersistent;

        /// <summary>
        /// Depends on the FS override; the default null FS gives false.
        /// </summary>
        public bool IsReplicationSupported => FS is IFileSystemReplication;

        public virtual bool IsWritable => !Parameters.IsReadOnly;

        public virtual IPublicationManifest Manifest => null;

        public virtual IRepositoryLocator MasterRepository => null;

        public CollectionMountParameters Parameters { get; private set; }

        public string[] PresentationPath => _filename.Value;

        public IFileSystemReplication Replication => FS as IFileSystemReplication;

        public ISecurityContext Security => _security.Value;

        /// <summary>
        /// Builds a fresh snapshot on every read.
        /// </summary>
        public CollectionMountStatus Status => GetMountStatus();
        public Uri URI => _collectionuri;

        public virtual bool UseAggregation => !Parameters.DisableAggregation;

        /// <summary>
        /// Reading this forces the lazy security context; with no context the name is "anonymous".
        /// </summary>
        public string UserName => this.Security?.UserName ?? "anonymous";

        public CollectionEntry(ICollectionPresenter parent, string uri)
        {
            // The ID is allocated before any check, so a rejected parent or URI still takes one.
            ID = ObjectIDFactory.Allocate();

            Collections = parent ?? throw new ArgumentNullException(nameof(parent));

            if (!Uri.TryCreate(uri, UriKind.Absolute, out _collectionuri))
            {
                throw new ArgumentException("E4337-05: collection-uri was not accepted.");
            }

            // Defaults apply until WithParameters replaces them; Security is null here, so an
            // entry never given parameters reports security disabled.
            Parameters = new CollectionMountParameters();

            _filename = new Lazy<string[]>(ValidateFileName);
            _security = new Lazy<ISecurityContext>(ValidateSecurityContext);

            // event handlers

            _disposewaiters = new WaitableEventQueue<DisposeEvent>();

            // Error and dispose handling is shared by every entry; the entry types here register
            // their AcquireEvent handler in their own constructors.
            this.AddHandler<ErrorEvent>(ProcessError);
            this.AddHandler<DisposeEvent>(ProcessDispose);
            this.AddHandler<DisposeCompletedEvent>(ProcessDisposeComplete);
        }


        /// <summary>
        /// For example "ZipFileCollectionEntry(7)" for an entry with ID 7.
        /// </summary>
        public override string ToString()
        {
            return GetType().Name + "(" + ID.ToString() + ")";
        }

        protected override bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(DORLERIACollectionEntryEventsTraceFlag));

        protected virtual bool Verbose => ShowValidation;

        protected override bool ShowState => ShowValidation;

        protected bool ShowWarnings => Verbose || ClassTrace.IsTraceEnabled(typeof(DORLERIAWorkspaceWarningsTraceFlag));

        /// <summary>
        /// Keyed on the runtime type, so tracing can be enabled per entry class; Verbose, ShowState
        /// and ShowWarnings follow it by default.
        /// </summary>
        protected virtual bool ShowValidation => ClassTrace.IsTraceEnabled(this.GetType());

        /// <summary>
        /// Throws ApplicationException when the condition is false, with a generic message when
        /// none is given.
        /// </summary>
        protected void Check(bool condition, string message = null)
        {
            if (condition == false)
            {
                throw new ApplicationException(message ?? "M4377-07: collection-entry check.");
            }
        }

        /// <summary>
        /// Lazy factory for PresentationPath. It uses MountPath unless that is null or empty, and
        /// otherwise falls back to the default path. The text is then Unicode-normalized and parsed
        /// by PathBuilder into the string array.
        /// </summary>
        private string[] ValidateFileName()
        {
            string filename;

            if (!string.IsNullOrEmpty(Parameters.MountPath))
            {
                filename = Parameters.MountPath;
            }
            else
            {
                filename = GetDefaultPresentationPath();
            }

            // String.Normalize uses form C, so differently composed forms of the same characters
            // give the same path text.
            filename = filename.Normalize();

            var presentationPath = PathBuilder.Parse(filename).ToArray();

            this.Trace( ShowValidation, "M4339-16: using presentation-path " + presentationPath.ToRootedPath().Quote() + "." );

            return presentationPath;
        }

        /// <summary>
        /// Lazy factory for Security: it returns Parameters.Security as is, possibly null, and only
        /// traces which case applies.
        /// </summary>
        private ISecurityContext ValidateSecurityContext()
        {
            var sc = Parameters.Security;

            if (sc != null)
            {
                this.Trace(ShowValidation, "M4375-17: using security " + sc.UserName.Quote() + ".");
            }
            else
            {
                this.Trace(ShowValidation, "M4375-17: security disabled.");
            }

            return sc;
        }


        /// <summary>
        /// Works on a shallow clone, so the caller's object is not replaced, though the clone
        /// shares its Repositories list and security reference. A missing security context is
        /// filled from the presenter's default for this entry here, so later reads of Security see
        /// it.
        /// </summary>
        private CollectionMountParameters PreValidateParameters(CollectionMountParameters p)
        {
            var rc = p.Clone();

            //-------------------------
            // pre-validate the security context on behalf of the owner...
            //

            if (rc.Security == null)
            {
                rc.Security = Collections.GetDefaultSecurityContext(this);
            }

            return rc;
        }

        /// <summary>
        /// Null parameters are ignored and the entry is returned for chaining. It must run before
        /// PresentationPath, FileName, Security, UserName or Status is first read, because those
        /// cache values taken from the parameters in place at that moment.
        /// </summary>
        public CollectionEntry WithParameters(CollectionMountParameters parameters)
        {
            if (parameters != null)
            {
                if (CanModifyParameters)
                {
                    Parameters = PreValidateParameters(parameters);
                }
                else
                {
                    throw new InvalidOperationException("E4320-07: file-system was already mounted.");
                }
            }

            return this;
        }

        /// <summary>
        /// The returned task finishes when an AcquireEvent handler completes the event; this class
        /// registers no such handler itself.
        /// </summary>
        public Task<IFileSystemProjector> AcquireAsync(bool synchronize)
        {
            return this.QueueEvent(new AcquireEvent(synchronize)).Task;
        }


        /// <summary>
        /// Queues a DisposeEvent directly, without the IsProcessing and state checks that
        /// DisposeAsync applies.
        /// </summary>
        public Task UnMount()
        {
            return this.QueueEvent(new DisposeEvent()).Task;
        }

        protected virtual string GetDefaultPresentationPath()
        {
            // The default name when MountPath is empty is the collection URI string passed through
            // ToSHA256 and To20String.
            return CollectionURI.ToSHA256().To20String();
        }

        /// <summary>
        /// Reading the status forces the lazy path and security values.
        /// </summary>
        protected virtual CollectionMountStatus GetMountStatus()
        {
            var status = new CollectionMountStatus()
            {
                CollectionURI = CollectionURI,
                CollectionKey = CollectionURI.ToSHA256(),
                FileName = PresentationPath.ToRootedPath(),
                IsApplication = IsDefaultApplication,
                HasManifest = (Manifest != null),
                IsPersistent = IsPersistent,
                State = State.ToString(),
                IsHidden = IsHidden,
                UserName = this.UserName,
                IsLocal = IsLocal,
                IsWritable = IsWritable,
                ID = ID,
            };

            return status;
        }


        /// <summary>
        /// Returns an already completed task in two cases: when called during event processing,
        /// after a warning, and when the entry is already Disposing or Final. In Disposing the
        /// caller therefore does not wait for teardown to finish. Otherwise the task follows the
        /// queued DisposeEvent, which is held until the waiters are completed on entering Final.
        /// </summary>
        public Task DisposeAsync()
        {
            Task rv = null;

            if (!IsProcessing)
            {
                if (!(State is Disposing) && !(State is Final))
                {
                    rv = this.QueueEvent(new DisposeEvent()).Task;
                }
            }
            else
            {
                this.Warning(true, "M4525-09: dispose in processing ignored.");
            }

            rv = rv ?? Task.FromResult(0);

            return rv;
        }


        /// <summary>
        /// Synchronous counterpart of DisposeAsync: it blocks on the queued DisposeEvent instead of
        /// returning its task. base.Dispose(true) runs from OnEnterState on Final, not here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsProcessing)
            {
                if (!(State is Disposing) && !(State is Final))
                {
                    this.QueueEvent(new DisposeEvent()).Wait();
                }
            }
            else
            {
                this.Warning(true, "M4525-09: dispose in processing ignored.");
            }
        }

        /// <summary>
        /// Entering Disposing triggers OnEnterDisposing. Entering Final completes the held dispose
        /// waiters first and then disposes the base object.
        /// </summary>
        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);

            if (snew is Disposing)
            {
                OnEnterDisposing();
            }
            else
            {
                if (snew is Final)
                {
                    _disposewaiters.Complete(null, null);
                    base.Dispose(true);
                }
            }
        }

        /// <summary>
        /// Derived entries can override this to tear down first. The queued DisposeCompletedEvent
        /// is what moves Disposing to Final, so an override that neither queues it nor enters Final
        /// another way leaves pending dispose tasks open.
        /// </summary>
        protected virtual void OnEnterDisposing()
        {
            this.QueueEvent(new DisposeCompletedEvent());
        }

        /// <summary>
        /// A dispose request arriving in Final is completed at once. Otherwise it is held in the
        /// waiter queue, and the first such request also moves the entry into Disposing,
        /// remembering the prior state. A request the queue refuses is completed at once as well.
        /// </summary>
        private void ProcessDispose(DisposeEvent e)
        {
            bool processed = false;

            if (!(State is Final))
            {
                if (State is Disposing)
                {
                    processed = _disposewaiters.Enqueue(e);
                }
                else
                {
                    processed = _disposewaiters.Enqueue(e);

                    SetState(new Disposing(State));

                }
            }

            if (!processed)
            {
                e.Complete(null);
            }
        }

        /// <summary>
        /// A DisposeCompletedEvent outside Disposing is reported as unhandled and changes no state.
        /// </summary>
        private void ProcessDisposeComplete(DisposeCompletedEvent e)
        {
            if (State is Disposing)
            {
                SetState(new Final());
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        /// <summary>
        /// Any state except Failed and Final, including Disposing, moves to Failed with the error;
        /// errors in those two states are reported as unhandled.
        /// </summary>
        private void ProcessError(ErrorEvent e)
        {
            if (!(State is Failed || State is Final))
            {
                SetState(new Failed(e.Error));
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        /// <summary>
        /// Base for states that hold a projector; the constructor rejects null, so FS is non-null
        /// in every Mounted state.
        /// </summary>
        protected abstract class Mounted : StateBase
        {
            public IFileSystemProjector FS { get; }

            public Mounted(IFileSystemProjector fs) 
            {
                FS = fs ?? throw new ArgumentNullException(nameof(fs));
            }
        }

        /// <summary>
        /// Holds no projector and does not derive from Mounted.
        /// </summary>
        protected class Mounting : StateBase
        { 
        }

        protected class RawMounted : Mounted
        {
            public RawMounted(IFileSystemProjector fs)
                : base( fs )
            {
            }
        }

        protected class Synchronizing : Mounted
        {
            /// <summary>
            /// Requires the RawMounted state, so it can only be built from one, and it carries the
            /// same projector forward.
            /// </summary>
            public Synchronizing(RawMounted previous)
                : base( previous.FS)
            {
            }
        }

        protected class Ready : Mounted
        {
            /// <summary>
            /// Requires the Synchronizing state, so Ready can only be built from it.
            /// </summary>
            public Ready(Synchronizing previous)
                : base( previous.FS )
            {
            }
        }

        protected class Failed : StateBase
        {
            public Exception Error { get; }

            /// <summary>
            /// Error is stored without a null check.
            /// </summary>
            public Failed(Exception error)
            {
                Error = error;
            }
        }

        protected class Disposing : StateBase
        {
            /// <summary>
            /// Keeps the state that was active when disposal began.
            /// </summary>
            public StateBase Previous { get; }

            public Disposing(StateBase previous)
            {
                Previous = previous;
            }
        }


        #region Events

        /// <summary>
        /// The task result is the projector; Synchronize is passed through to whichever handler
        /// processes the event.
        /// </summary>
        protected class AcquireEvent : WaitableEventTask< IFileSystemProjector >
        {
            public bool Synchronize { get; }

            public AcquireEvent(bool synchronize)
            {
                Synchronize = synchronize;
            }

            public override string ToString()
            {
                return GetType().Name + "(" + Synchronize.ToString() + ")";
            }
        }

        /// <summary>
        /// Carries the projector of a finished mount; this class registers no handler for it.
        /// </summary>
        protected class MountCompletedEvent : EventBase
        {
            public IFileSystemProjector Projector { get; }
            public MountCompletedEvent(IFileSystemProjector projector)
            {
                Projector = projector;
            }
        }

        protected class ErrorEvent : EventBase
        {
            public Exception Error { get; }

            public ErrorEvent(Exception error)
            {
                Error = error;
            }
        }

        /// <summary>
        /// Waitable so that callers of UnMount, DisposeAsync and Dispose can wait until the entry
        /// reaches Final.
        /// </summary>
        protected class DisposeEvent : WaitableEventTaskBase<int>
        {
            public DisposeEvent()
            {
            }
        }

        /// <summary>
        /// Queued by OnEnterDisposing to move the entry from Disposing to Final.
        /// </summary>
        protected class DisposeCompletedEvent : EventBase
        { 
        }

        #endregion

    }
}
