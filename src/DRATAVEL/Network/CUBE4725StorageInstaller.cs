/*
 * Drives a storage database to a usable state: it reads the storage status, creates a storage key
 * if none exists, opens the configured backup file, and compares its timestamp with the database's
 * last change to decide between backup and restore. After that it registers the content container,
 * optionally checks content, and finishes every Install caller. Work moves through queued events:
 * the constructor maps each event type to a handler, handlers pick the next state, and
 * OnEnterState runs that state's action. Each action reports back by queueing another event rather
 * than setting state itself. Assessment chooses the branch and stops the loop after four passes.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Common.Stateful;
using DRATAVEL.Data;
using DRATAVEL.Diagnostics;
using DRATAVEL.Exceptions;
using DRATAVEL.Network.Abstract;
using DRATAVEL.Replication;
using DRATAVEL.Security;
using Common;
using DRATAVEL.Converters;

namespace DRATAVEL.Network;


internal class CUBE4725StorageInstaller : StatefulObject
{
    /// <summary>
    /// Label used both for the backup inquiry in StorageStatusRead and for the registration written
    /// by BackupRegistrationUpdate.
    /// </summary>
    public const string DefaultBackupLabel = "$default";

    /// <summary>
    /// Replaced on each status read; its StorageKey decides IsStorageReady.
    /// </summary>
    protected DRATAVEL.Data.StorageStatus Status
    { get; private set; }
    protected BackupStatus BackupStatus
    { get; private set; }
    protected bool EnableContentChecking
    { get; set; }

    /// <summary>
    /// Set only from a BackupFileEvent, so it stays null until BackupInquiry has opened the backup
    /// media.
    /// </summary>
    protected IStorageBackupFile BUP
    { get; private set; }
    protected string BackupMediaURLParameter => FCC.Dispatcher.Configuration.ActiveBackupMediaURL;
    /// <summary>
    /// A configured URL wins over the one registered in the database; the result is null only when
    /// neither exists, and then the backup file is never opened.
    /// </summary>
    protected string BackupMediaURL => BackupMediaURLParameter ?? BackupStatus.MediaURI;
    /// <summary>
    /// Constant true, so Assessment creates new storage whenever no storage key and no available
    /// backup exist.
    /// </summary>
    protected bool CanCreate => true;

    protected IFunctionCallContext FCC
    { get; }
    protected bool IsStorageReady => Status.StorageKey != null;
    protected bool IsBackupAvailable => BUP?.IsAvailable ?? false;
    /// <summary>
    /// Registered means the database returned a disposition other than Unspecified for the default
    /// label.
    /// </summary>
    protected bool IsBackupRegistered => BackupStatus.Disposition != BackupDisposition.Unspecified;
    /// <summary>
    /// Depends only on the dispatcher configuration; a URL that is merely registered does not make
    /// the backup configured.
    /// </summary>
    protected bool IsBackupConfigured => !string.IsNullOrEmpty(BackupMediaURLParameter);

    /// <summary>
    /// Starts with empty status objects and content checking on; the handler table below is the
    /// only route by which queued events reach this object's logic.
    /// </summary>
    public CUBE4725StorageInstaller(IFunctionCallContext fcc)
    {
        FCC = fcc;
        Status = new StorageStatus();
        BackupStatus = new BackupStatus();
        EnableContentChecking = true;

        _installwaiters = new WaitableEventQueue<InstallEvent>();

        AddHandler<InstallEvent>(ProcessInstall);
        AddHandler<PreparedEvent>(ProcessPrepared);
        AddHandler<CreateNewEvent>(ProcessCreateNew);
        AddHandler<StorageStatusEvent>(ProcessStorageStatus);
        AddHandler<StoragePersonalizedEvent>(ProcessStoragePersonalized);
        AddHandler<BackupFileEvent>(ProcessBackupFile);
        AddHandler<RestoreEvent>(ProcessRestore);
        AddHandler<BackupEvent>(ProcessBackup);
        AddHandler<AssessEvent>(ProcessAssess);
        AddHandler<ErrorEvent>(ProcessError);
    }

    /// <summary>
    /// Groups StorageInquiry and BackupInquiry so that the Assess, Backup, Restore, CreateNew and
    /// Prepared handlers accept either inquiry state.
    /// </summary>
    abstract class Preparing: StateBase { }
    class StorageInquiry: Preparing { }
    class StorageSetup: StateBase { }
    class BackupInquiry: Preparing { }
    class BackupRunning: StateBase { }
    class RestoreRunning: StateBase { }
    class ContentSetup: StateBase { }
    class ContentChecking: StateBase { }
    class Ready: StateBase { }
    /// <summary>
    /// Terminal state that keeps the first error, so later Install calls get it back at once.
    /// </summary>
    class Failed: StateBase
    {
        public Exception Error { get; }
        public Failed(Exception error)
        { Error = error; }
    }

#region Diagnostics

    protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(CUBE4725StorageInstallerVerboseTraceFlag));
    protected override bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(CUBE4725StorageInstallerEventsTraceFlag));
    /// <summary>
    /// Verbose tracing also turns on warnings and summaries.
    /// </summary>
    protected bool ShowWarnings => Verbose || ClassTrace.IsTraceEnabled(typeof(DRATAVELWarningsTraceFlag));
    protected bool ShowSummary => Verbose || ClassTrace.IsTraceEnabled(typeof(CUBE4725StorageInstallerSummaryTraceFlag));
#endregion

#region Assert

    protected void Check(bool condition, string message)
    {
        if (!condition)
            throw new ApplicationException(message);
    }
#endregion

#region Install
    /// <summary>
    /// Holds Install events that arrive before the machine reaches Ready, Failed or Final; these
    /// states complete them.
    /// </summary>
    readonly WaitableEventQueue<InstallEvent> _installwaiters;
    /// <summary>
    /// Counts Assessment passes across the whole life of the object; nothing shown resets it.
    /// </summary>
    int _assesscounter;

    class InstallEvent: WaitableEventTaskBase<StorageStatus>
    { }

    /// <summary>
    /// Each call queues its own event; the returned task completes once that event is completed.
    /// </summary>
    public Task<StorageStatus> Install()
    {
        var evt = QueueEvent(new InstallEvent());
        return evt.Task;
    }

    /// <summary>
    /// Each entry action does its work and then queues the next event, so states advance only
    /// through the handlers.
    /// </summary>
    protected override void OnEnterState(StateBase snew)
    {
        base.OnEnterState(snew);

        if (snew is StorageInquiry)
            StorageStatusRead();
        else if (snew is StorageSetup)
            StorageCreate();
        else if (snew is BackupInquiry)
            BackupFileAcquire();
        else if (snew is BackupRunning)
            BackupToFile();
        else if (snew is RestoreRunning)
            RestoreFromFile();
        else if (snew is ContentSetup)
            ContentContainerSetup();
        else if (snew is ContentChecking)
            CheckContent();
        else if (snew is Ready)
            OnEnterReady();
        else if (snew is Failed fail)
            _installwaiters.Complete(error: fail.Error);
        else if (snew is Final)
            _installwaiters.Complete(error: new ObjectDisposedException(nameof(CUBE4725StorageInstaller)));
    }

    void CompletePrepare(Task task)
    {
        QueueEvent(new AssessEvent());
    }

    void OnEnterReady()
    {
        if (ShowSummary)
            Log.Create(LogSeverity.success)
                .WithHeader("M4727-05: CUBE storage READY with storage-key " + DigestFormatter.To20String(Status.StorageKey) + ".").Submit();

        // The post callback sets the current Status as the result of the waiting Install events as
        // they complete.
        _installwaiters.Complete(post: e => { e.Result = Status; });
    }
#endregion
#region State - Installing

    /// <summary>
    /// Only the first Install, seen in Initial, starts the machine; later calls either get the
    /// known outcome or join the waiters.
    /// </summary>
    void ProcessInstall(InstallEvent e)
    {
        bool wait = false;
        Exception error = null;

        if (State is Initial)
            SetState(new StorageInquiry());

        if (State is Ready)
        {
            e.Result = Status;
        }
        else if (State is Failed fail)
        {
            error = fail.Error;
        }
        else
        {
            wait = _installwaiters.Enqueue(e);
        }

        // When Enqueue declines the event it is completed at once, with an error only if the state
        // was Failed.
        if (!wait)
            e.Complete(error);
    }

    class StorageStatusEvent : EventBase
    {
        public StorageStatus StorageStatus { get; }
        public BackupStatus BackupStatus { get; }
        public StorageStatusEvent(StorageStatus sstatus, BackupStatus bstatus)
        {
            // Storage status is required, but backup status may be null because the inquiry is
            // skipped when there is no storage key.
            StorageStatus = sstatus ?? throw new ArgumentNullException(nameof(sstatus));
            BackupStatus = bstatus;
        }
    }

    void ProcessStorageStatus(StorageStatusEvent e)
    {
        if (State is StorageInquiry)
        {
            Status = e.StorageStatus;
            // A null backup status keeps the previous one, so registration data survives a
            // re-read.
            BackupStatus = e.BackupStatus ?? BackupStatus;

            // With no backup URL the backup file step is skipped and assessment follows directly.
            if (BackupMediaURL == null)
                QueueEvent(new AssessEvent());
            else
                SetState(new BackupInquiry());
        }
        else
            ReportUnhandledEvent(e);
    }

    class StoragePersonalizedEvent: EventBase
    { }

    /// <summary>
    /// After a new key is assigned, the status is read again so Status.StorageKey holds it.
    /// </summary>
    void ProcessStoragePersonalized(StoragePersonalizedEvent e)
    {
        if (State is StorageSetup)
            SetState(new StorageInquiry());
        else
            ReportUnhandledEvent(e);
    }

    class BackupFileEvent: EventBase
    {
        public IStorageBackupFile BUP { get; }
        public BackupFileEvent(IStorageBackupFile bup)
        { BUP = bup; }
    }

    void ProcessBackupFile(BackupFileEvent e)
    {
        if (State is BackupInquiry)
        {
            BUP = e.BUP;
            QueueEvent(new AssessEvent());
        }
        else
            ReportUnhandledEvent(e);
    }

    class AssessEvent: EventBase
    { }

    /// <summary>
    /// In the inquiry states this runs the decision; in BackupRunning or RestoreRunning it signals
    /// completion, and the machine returns to StorageInquiry to read status afresh. Each lap counts
    /// toward the assessment limit.
    /// </summary>
    void ProcessAssess(AssessEvent e)
    {
        if (State is Preparing)
            Assessment();
        else if (State is BackupRunning)
            SetState(new StorageInquiry());
        else if (State is RestoreRunning)
            SetState(new StorageInquiry());
        else
            ReportUnhandledEvent(e);
    }

    class BackupEvent : EventBase
    { }

    void ProcessBackup(BackupEvent e)
    {
        if (State is Preparing)
            SetState(new BackupRunning());
        else
            ReportUnhandledEvent(e);
    }

    class RestoreEvent : EventBase
    { }

    void ProcessRestore(RestoreEvent e)
    {
        if (State is Preparing)
            SetState(new RestoreRunning());
        else
            ReportUnhandledEvent(e);
    }

    class PreparedEvent: EventBase
    { }

    /// <summary>
    /// Moves through Preparing, ContentSetup, ContentChecking (skipped when EnableContentChecking
    /// is false) and then Ready, one step per PreparedEvent.
    /// </summary>
    void ProcessPrepared(PreparedEvent e)
    {
        if (State is Preparing)
        {
            SetState(new ContentSetup());
        }
        else if (State is ContentSetup)
        {
            if (EnableContentChecking)
                SetState(new ContentChecking());
            else
                SetState(new Ready());
        }
        else if (State is ContentChecking)
        {
            SetState(new Ready());
        }
        else
            ReportUnhandledEvent(e);
    }

    class CreateNewEvent : EventBase
    { }

    void ProcessCreateNew(CreateNewEvent e)
    {
        if (State is Preparing)
            SetState(new StorageSetup());
        else
            ReportUnhandledEvent(e);
    }

    class ErrorEvent: EventBase
    {
        public Exception Error { get; }
        public ErrorEvent(Exception error)
        { Error = error; }
    }

    void ProcessError(ErrorEvent e)
    {
        // Later errors are only reported, so the first failure stays the one returned to callers.
        if (State is Failed || State is Final)
            ReportUnhandledEvent(e);
        else
            SetState(new Failed(e.Error));
    }
#endregion

#region Actions
    void StorageStatusRead()
    {
        try
        {
            var sstatus = FCC.DA.Status(new StatusRequest()).Items.OfType<StorageStatus>().TheOneAndOnly();
            // The backup inquiry runs only once a storage key exists; otherwise a null backup
            // status is passed on.
            var bstatus = sstatus.StorageKey != null ? FCC.DA.BackupInquiry(null, DefaultBackupLabel) : null;

            Trace(Verbose, "M4725-03: CUBE storage STATUS from database:",
                new {sstatus, bstatus}.ToDebugString());

            QueueEvent(new StorageStatusEvent(sstatus, bstatus));
        }
        catch (Exception err)
        {
            QueueEvent(new ErrorEvent(err));
        }
    }

    void StorageCreate()
    {
        try
        {
            // The same unique time feeds the key source and the configuration timestamp. The key
            // is the SHA-256 of machine name, a colon and the base-36 time, so two machines give
            // different keys.
            var time = UniqueTimeSource.GetUniqueTime();
            var source = Environment.MachineName + ":" + DateTimeEncoding.EncodeBase36(time);
            StorageIdentifierSet(source.ToSHA256(), time);

            QueueEvent(new StoragePersonalizedEvent());
        }
        catch (Exception err)
        {
            QueueEvent(new ErrorEvent(err));
        }
    }

    /// <summary>
    /// When ts is omitted a fresh unique time is used; frombackup only changes the trace wording.
    /// </summary>
    void StorageIdentifierSet(byte[] storagekey, DateTime? ts = null, bool frombackup = false)
    {
        var request = new ConfigurationRequest
        {
            Timestamp = ts ?? UniqueTimeSource.GetUniqueTime(),
            Action = ConfigurationAction.StorageKeyAssign,
            Argument2Key = storagekey,
        };

        var response = FCC.DA.ConfigurationControl(request);
        Trace(Verbose, $"M4366-05: CUBE storage identifier {DigestFormatter.To20String(storagekey)} assigned" + (frombackup ? " from backup" : " new") + ":",
            response.ToDebugString());
    }

    void StorageCreateComplete(Task task)
    {
        var err = task.Exception;
        if (err != null)
            QueueEvent(new ErrorEvent(err));
        else
            QueueEvent(new AssessEvent());
    }

    /// <summary>
    /// Declared async void, so the caller cannot see exceptions; every failure must be caught here
    /// and turned into an ErrorEvent.
    /// </summary>
    private async void BackupFileAcquire()
    {
        try
        {
            var bup = await BackupFileManager.OpenFile(filename: BackupMediaURL, FCC.LSR);

            Trace(Verbose, "R4724-01: CUBE storage BACKUP using file [" + bup + "].",
                new { bup.FileName, RTS = bup.LastRTS.ToString("O"), bup.IsAvailable }.ToDebugString());

            QueueEvent(new BackupFileEvent(bup));
        }
        catch (Exception err)
        {
            err = err.PruneToSignificant();
            // Exceptions from namespaces not starting with "CUBE" are wrapped, so the failure
            // carries a CubeStorageException.
            if (!err.GetType().Namespace.StartsWith("CUBE"))
                err = new CubeStorageException("E4737-12: CUBE storage BACKUP error.", err);

            Warning(true, "E4737-12: CUBE storage BACKUP acquisition failed:", BackupMediaURL, err);
            QueueEvent(new ErrorEvent(err));
        }
    }

    /// <summary>
    /// Returns true only when the backup and the database share a timestamp. Otherwise it queues
    /// the corrective event and returns false; a storage key that differs from the backup header's
    /// key throws.
    /// </summary>
    private bool BackupCheck()
    {
        bool upToDate = true;

        if (ByteArrayComparer.CompareS(Status.StorageKey, BUP?.Header?.StorageKey) != 0)
            throw new CubeConfigurationException("E4724-05: CUBE backup storage-key mismatch");

        DateTime rtsBUP = DateTimeConverter.NormalizeTimestamp(BUP.LastRTS);
        DateTime lastChanged = FCC.DA.ReplicationStatus().LastModified;
        lastChanged = DateTimeConverter.NormalizeTimestamp(lastChanged);

        // Two default timestamps mean an empty database and an empty backup, which counts as up to
        // date.
        if (rtsBUP == default && lastChanged == default)
        {
            Trace(Verbose, "M5134-05: CUBE storage is currently empty.");
        }
        else if (rtsBUP < lastChanged)
        {
            Warning(true, "W4725-09: CUBE storage BACKUP is NOT up-to-date:", new
            {
                rtsBUP, lastChanged,
            }.ToDebugString());
            QueueEvent(new BackupEvent());
            upToDate = false;
        }
        else if (lastChanged < rtsBUP)
        {
            Warning(true, "W4726-17: CUBE storage catalog is NOT up-to-date:", new
            {
                rtsBUP, lastChanged,
            }.ToDebugString());
            QueueEvent(new RestoreEvent());
            upToDate = false;
        }
        else
        {
            Trace(Verbose, "M4725-08: CUBE storage BACKUP is up-to-date.");
        }

        return upToDate;
    }

    private void BackupRegistrationCheck()
    {
        if (IsBackupConfigured)
        {
            if (IsBackupRegistered && BackupMediaURLParameter != BackupMediaURL)
                throw new CubeConfigurationException("E4726-01: backup media mismatch.");

            // A disposition other than Active only warns, because BackupRegistrationUpdate sets
            // Active afterwards.
            if (BackupStatus.Disposition != BackupDisposition.Active)
                Warning(true, "W5133-04: backup status disposition " + BackupStatus.Disposition.ToString().ToLower() + ".");
        }
        else if (IsBackupRegistered)
        {
            Warning(true, "W4726-02: backup registered, but not configured.");
        }
    }

    /// <summary>
    /// Writes the resolved media URL under the default label as Active, overwriting any previous
    /// disposition.
    /// </summary>
    private void BackupRegistrationUpdate()
    {
        var parameters = new BackupParameters
        {
            MediaURI = BackupMediaURL,
            BackupLabel = DefaultBackupLabel,
            Disposition = BackupDisposition.Active,
        };

        var status = FCC.DA.BackupSetup(parameters);
        Trace(Verbose, "M4726-13: CUBE storage BACKUP register default:",
            parameters.ToDebugString(), status.ToDebugString());
    }

    async void BackupToFile()
    {
        var watch = Stopwatch.StartNew();
        try
        {
            await BackupOperations.Backup(FCC.Dispatcher.GetConnection, BUP);
            Log.Success($"M4726-14: CUBE storage BACKUP completed in {watch.Elapsed.TotalSeconds.ToString("0.000")}s.");
            // Success queues Assess, which sends the machine back through StorageInquiry to
            // confirm the new state.
            QueueEvent(new AssessEvent());
        }
        catch (Exception e)
        {
            QueueEvent(new ErrorEvent(e));
        }
    }

    async void RestoreFromFile()
    {
        try
        {
            // Storage without a key takes the backup's key first, so the key comparison in the
            // next BackupCheck matches.
            if (Status.StorageKey == null)
                StorageIdentifierSet(BUP.Header.StorageKey, frombackup: true);

            await BackupOperations.Restore(FCC.Dispatcher.GetConnection, BUP, FCC.Dispatcher.Server.CCM);

            // After the restore the media is registered as Active, which IsBackupRegistered and
            // BackupRegistrationCheck then see.
            BackupRegistrationUpdate();
            Log.Success("M4726-14: CUBE storage RESTORE completed.");
            QueueEvent(new AssessEvent());
        }
        catch (Exception e)
        {
            QueueEvent(new ErrorEvent(e));
        }
    }

    private void ContentContainerSetup()
    {
        try
        {
            // The physical location of FCC.LSR is registered as the content container before any
            // content check runs.
            var locator = FCC.LSR.PhysicalLocation;
            var container = FCC.DA.ContentContainerRegister(locator);
            if (Verbose)
            {
                Log.Create(LogSeverity.network).WithHeader("M4729-15: CUBE storage CONTAINER using " + locator.Quote() + ":")
             .WithFormattedData(container).Submit();
            }

            QueueEvent(new PreparedEvent());
        }
        catch (Exception e)
        {
            QueueEvent(new ErrorEvent(e));
        }
    }

    /// <summary>
    /// Missing streams are logged as a warning but do not fail the install; PreparedEvent still
    /// moves the machine to Ready.
    /// </summary>
    private void CheckContent()
    {
        var tracker = new QUAMEZAContentTracker();
        try
        {
            ReadContainers(tracker);
            ReadContents(tracker);
            var summary = tracker.Summary;
            if (Verbose || 0 < summary.NumberOfMissingStreams)
                Log.Create(summary.NumberOfMissingStreams > 0 ? LogSeverity.warning : LogSeverity.network)
                    .WithHeader("R4728-08: CUBE storage CONTENT check was missing " + summary.NumberOfMissingStreams.ToString() + " stream(s):")
                    .WithFormattedData(new { FCC.LSR?.PhysicalLocation })
                    .WithFormattedData(tracker.Containers)
                    .WithFormattedData(tracker.Summary)
                    .Submit();

            QueueEvent(new PreparedEvent());
        }
        catch (Exception err)
        {
            QueueEvent(new ErrorEvent(err));
        }
    }

    private void ReadContainers(QUAMEZAContentTracker tracker)
    {
        var response = FCC.DA.ContentContainers();
        // A failure on one container only warns, and enumeration goes on with the rest.
        foreach (var container in response.Containers)
        {
            try
            {
                Trace(Verbose, $"M4729-16: CUBE storage CONTENT enumerate container {container.ContainerURI.Quote()} ...");
                tracker.AddContainer(container);
            }
            catch (Exception err)
            {
                Warning(true, $"W4826-01: CUBE storage CONTENT container {container.ContainerURI.Quote()} unavailable: " + err.Message, err);
            }
        }
    }

    /// <summary>
    /// Pages of 100 items are read, each starting after the previous page's LastKey, until an empty
    /// page comes back. If each page is full, 250 items take four requests: 100, 100, 50, then an
    /// empty one.
    /// </summary>
    private void ReadContents(QUAMEZAContentTracker tracker)
    {
        int paginator = 0;
        ContentStatusCollection response;
        do
        {
            response = FCC.DA.ContentListing(paginator, 100);
            paginator = response.LastKey;
            tracker.AddContents(response);
        }
        while (response.Contents.Any());
    }

    /// <summary>
    /// Picks the next step from four flags and queues exactly one event, unless BackupCheck already
    /// queued one, or the error path queues an ErrorEvent.
    /// </summary>
    private void Assessment()
    {
        if (Verbose)
            Log.Create(LogSeverity.highlight)
                .WithHeader("M4726-03: CUBE storage ASSESSMENT (" + _assesscounter.ToString() + ") in state [" + State + "] ("
                    + (IsStorageReady ? "S" : " ") + (IsBackupConfigured ? "b" : " ") + (IsBackupRegistered ? "r" : " ") + (IsBackupAvailable ? "B" : " ") + ") ...")
                .WithFormattedData(Status)
                .WithFormattedData(BackupStatus)
                .WithFormattedData(new { BackupMediaURL, BUP?.Header?.StorageKey, BUP?.IsAvailable, BUP?.LastRTS })
                .Submit();

        try
        {
            // The pre-increment lets passes 1 through 4 proceed; the fifth pass fails with an
            // ErrorEvent, which ends an endless backup or restore loop.
            Check(++_assesscounter < 5, "E4726-16: assessment retry limit exceeded.");

            if (!IsStorageReady) // STATE: no storage
            {
                // With no storage, restoring from an available backup comes before creating new
                // storage.
                if (IsBackupAvailable)
                {
                    Trace(Verbose, "M5131-05: storage missing, backup available, restore ...");
                    QueueEvent(new RestoreEvent());
                }
                else if (CanCreate)
                {
                    QueueEvent(new CreateNewEvent());
                }
                else
                {
                    throw new CubeConfigurationException("E4725-07: CUBE storage unavailable.");
                }
            }
            else // BaseStorageReady
            {
                // Registration problems throw into the catch below and put the machine in Failed.
                BackupRegistrationCheck();
                if (IsBackupAvailable) // STATE: backup available to initialize restore
                {
                    BackupRegistrationUpdate();
                    // On a mismatch, BackupCheck has already queued Backup or Restore; that
                    // operation comes back through Assess for another check.
                    if (BackupCheck())
                        QueueEvent(new PreparedEvent());
                }
                else if (IsBackupConfigured) // STATE: backup required ...
                {
                    // Configured but unavailable means the file was opened yet holds no backup, so
                    // the database is written into it.
                    Check(BUP != null, "E4726-11: backup-file required.");
                    BackupRegistrationUpdate();
                    QueueEvent(new BackupEvent());
                }
                else // STATE: no mounted backup file ...
                {
                    // With no backup configured, setup goes on without one; the warning appears
                    // only when warnings are enabled.
                    Warning(ShowWarnings, "W4726-12: HAZARD: CUBE storage BACKUP not enabled.");
                    QueueEvent(new PreparedEvent());
                }
            }
        }
        catch (Exception err)
        {
            QueueEvent(new ErrorEvent(err));
        }

    }
#endregion
}
