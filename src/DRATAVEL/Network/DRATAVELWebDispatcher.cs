/*
 * Runs a state machine that serves a CUBE repository over HTTP. Queued events move it from Initial
 * through Initializing to Ready or Failed, and later through Disposing to Final. Each HTTP request
 * arrives through BeginRequest as a ContextEvent. Before Ready it is parked in a waiting queue,
 * then requeued once Ready is reached, or completed with the stored error on failure.
 * InitializeWork runs on a pool thread: it installs the certificate and storage, sets the
 * repository location and starts the job manager. Services are built lazily from Configuration, so
 * the With* builder calls must come before first use.
 */
using System.Security.Cryptography.X509Certificates;
using DRATAVEL.Diagnostics;
namespace DRATAVEL.Network
{
  using System;
  using System.Collections.Generic;
  using System.Collections.Concurrent;
  using System.Configuration;
  using System.Data;
  using System.IO;
  using System.Linq;
  using System.Security.Principal;
  using System.Threading;
  using System.Threading.Tasks;
  using System.Web;
  using Common;
  using Common.Collections;
  using Common.Stateful;
  using Common.Statistics;
  using Communication.Interfaces;
  using Security;
  using DORLERIA.Streams.Caching;
  using DORLERIA.Streams.Abstract;
  using DRATAVEL.SQL;
  using DRATAVEL.Security;
  using DRATAVEL.Jobs;
  using DRATAVEL.Exceptions;
  using DRATAVEL.Publisher;
  using DRATAVEL.Network.Abstract;

  using CertificateValidationParameters = Communication.Server.HTTP.Data.CertificateValidationParameters;
  using SecurityMonitor = global::Security.SecurityMonitor;
  using SignerReference = global::Security.Context.SignerReference;
  using DRATAVEL.Data;

  /// <summary>
  /// Serves both IWebDispatcher, which schedules tasks, checks client certificates and registers
  /// servers, and ICubeRepositoryDispatcher, which decides and invalidates access.
  /// </summary>
  internal class DRATAVELWebDispatcher : StatefulObject, IWebDispatcher, ICubeRepositoryDispatcher
  {

    /// <summary>
    /// Shared by every dispatcher instance; Interlocked.Increment gives each ContextEvent a
    /// process-wide unique ID, the first being 1.
    /// </summary>
    static int _contextseed;

    /// <summary>
    /// Entering this state starts InitializeWork on a pool thread (see OnEnterState).
    /// </summary>
    class Initializing : StateBase
    {
      public Initializing() { }

    }

    /// <summary>
    /// Entering this state releases all initialize waiters and requeues every parked request.
    /// </summary>
    class Ready : StateBase
    {
      public Ready() { }

    }

    /// <summary>
    /// Keeps the error that every waiting or later initialize and context event is completed with.
    /// </summary>
    class Failed : StateBase
    {
      public Exception Error { get; }

      public Failed(Exception error)
      {
        this.Error = error;
      }
    }

    /// <summary>
    /// Entering this state sets _wasdisposed and starts DisposeWork on a pool thread.
    /// </summary>
    class Disposing : StateBase
    {
      public Disposing() { }

    }

    /// <summary>
    /// One per HTTP request; it is the IAsyncResult that BeginRequest returns and EndRequest
    /// consumes, and it holds the WebTask once the dispatcher is Ready.
    /// </summary>
    class ContextEvent : WaitableEventAsyncResult, IDisposable
    {
      public WebCallContext CC { get; }

      public HttpContextBase Context => CC.HttpContext;

      public int ID { get; }

      public PerformanceEvent PerfEvent { get; }

      public WebTask Task { get; set; }

      public ContextEvent(WebCallContext cc)
      {
        this.CC = cc ?? throw new ArgumentNullException("cc");

        // Callers of the async pattern get their own WebCallContext back from the IAsyncResult.
        this.AsyncState = CC;
        this.ID = Interlocked.Increment(ref _contextseed);
        // Counter name depends on the HTTP method, e.g. a GET request records under
        // "CUBE.Web.Dispatcher.GET".
        this.PerfEvent = new PerformanceEvent(new[] { "CUBE.Web.Dispatcher." + cc.HttpContext.Request.HttpMethod });
        PerfEvent.NumberOfEvents = 1;
      }

      /// <summary>
      /// Releases only the performance event; EndRequest calls it after the wait.
      /// </summary>
      public void Dispose()
      {
        PerfEvent.Dispose();
      }

      public override string ToString() => GetType().Name;
    }

    /// <summary>
    /// Wraps a WebTask handed to IWebDispatcher.Schedule; ProcessSchedule begins it without looking
    /// at the dispatcher state.
    /// </summary>
    private class ScheduleEvent : EventBase
    {
      public WebTask Task { get; }

      public ScheduleEvent(WebTask task)
      {
        this.Task = task;
      }
    }

    class InitializeEvent : WaitableEventBase
    {
      public InitializeEvent() { }
    }

    class InitializeCompleteEvent : EventBase
    {
      public InitializeCompleteEvent() { }
    }

    /// <summary>
    /// Dispose blocks on this event until entering Final completes _disposewaiters.
    /// </summary>
    class DisposeEvent : WaitableEventTaskBase<int>
    {
      public DisposeEvent() { }
    }

    class DisposeCompleteEvent : EventBase
    {
      public DisposeCompleteEvent() { }
    }

    class ErrorEvent : EventBase
    {
      public Exception Error { get; }

      public ErrorEvent(Exception error)
      {
        this.Error = error;
      }
    }

    /// <summary>
    /// Initialize callers held while Initializing; all are completed at once, with null on Ready or
    /// the error on Failed.
    /// </summary>
    WaitableEventQueue<InitializeEvent> _initializewaiters;
    /// <summary>
    /// Requests that came before Ready; requeued on Ready or completed with the error on Failed.
    /// </summary>
    WaitableEventQueue<ContextEvent> _contextspending;
    WaitableEventQueue<DisposeEvent> _disposewaiters;

    /// <summary>
    /// Each Lazy runs its Validate* factory on first access, reading Configuration at that time;
    /// with the default Lazy mode an exception from a factory is cached and rethrown on every later
    /// access.
    /// </summary>
    private Lazy<CUBE4725StorageInstaller> _storageinstaller;
    /// <summary>
    /// Holding a Task makes storage installation run once, and every awaiter shares that one
    /// result.
    /// </summary>
    private Lazy<Task<StorageStatus>> _storagestatus;
    private Lazy<CubeHostAccessControl> _accesscontrol;
    Lazy<DRATAVELDatabaseFactory> _databasefactory;
    Lazy<IAuthorizationTicket> _supervisorticket;
    HashSet<string> _supervisornames;
    /// <summary>
    /// Set by a "*" entry in WithSupervisors and never cleared.
    /// </summary>
    bool _everybodyissupervisor;

    Lazy<CUBE4453JobManager> _jobmanager;
    Lazy<ILocalStreamRepository> _lsr;
    Queue<ScheduleEvent> _queue;
    Lazy<ICUBE4981PublisherService> _publisher;
    /// <summary>
    /// Guarded by locking the set itself, in AddServer and GetServers.
    /// </summary>
    OrderedSet<ICubeRepositoryServer> _servers;
    /// <summary>
    /// Set on entering Disposing, so a second Dispose call queues nothing.
    /// </summary>
    bool _wasdisposed;

    CubeHostAccessControl AccessControl => _accesscontrol.Value;

    public Func<IDbConnection> ConnectionFactory => _databasefactory.Value.GetConnection;

    public DRATAVELWebConfiguration Configuration { get; }

    protected DRATAVELDatabaseFactory DatabaseFactory => _databasefactory.Value;

    /// <summary>
    /// A trace flag also grants supervisor rights to every ticket, just like a "*" supervisor
    /// entry.
    /// </summary>
    protected bool IsEverybodySupervisor =>
      _everybodyissupervisor || ClassTrace.IsTraceEnabled(typeof(DRATAVELDispatcherBypassSecurityTraceFlag));

    public CUBE4453JobManager JobManager => _jobmanager.Value;

    public ILocalStreamRepository LSR => _lsr.Value;

    public INotificationManager Notifications { get; }

    public ICUBE4981PublisherService Publisher => _publisher.Value;

    /// <summary>
    /// Fallback order: web server host name, then certificate user name, then the fixed string.
    /// </summary>
    public string RepositoryName => 
      Server?.HostName ?? Security?.UserName ?? "U5168-03:nohost";

    public global::Security.Context.ISecurityContext Security => Configuration.Certificate;

    public DRATAVELWebServer Server { get; private set; }

    /// <summary>
    /// Yields a snapshot copy taken under lock, so callers can enumerate while servers are added.
    /// </summary>
    public IEnumerable<ICubeRepositoryServer> Servers => GetServers();

    public string[] Services => Server?.RepositoryServices;

    protected CUBE4725StorageInstaller StorageInstaller => _storageinstaller.Value;

    protected Task<StorageStatus> StorageStatus => _storagestatus.Value;

    public IAuthorizationTicket SupervisorTicket => _supervisorticket.Value;

    public ICollection<string> SupervisorNames => _supervisornames;

    /// <summary>
    /// Only builds the containers and lazy factories; no service exists yet and Configuration stays
    /// empty until the With* calls.
    /// </summary>
    public DRATAVELWebDispatcher()
    {
      _queue = new Queue<ScheduleEvent>();
      _contextspending = new WaitableEventQueue<ContextEvent>();

      _initializewaiters = new WaitableEventQueue<InitializeEvent>();
      _storageinstaller = new Lazy<CUBE4725StorageInstaller>(ValidateStorageInstaller);
      _storagestatus = new Lazy<Task<StorageStatus>>(ValidateStorageStatus);

      _disposewaiters = new WaitableEventQueue<DisposeEvent>();

      _servers = new OrderedSet<ICubeRepositoryServer>();

      this.Configuration = new DRATAVELWebConfiguration();
      this.Notifications = new NotificationManager();

      this._databasefactory = new Lazy<DRATAVELDatabaseFactory>(ValidateDatabaseFactory);
      this._supervisorticket = new Lazy<IAuthorizationTicket>(ValidateSupervisorTicket);

      this._accesscontrol = new Lazy<CubeHostAccessControl>(ValidateAccessControl);
      this._lsr = new Lazy<ILocalStreamRepository>(ValidateLocalStreamRepository);
      this._jobmanager = new Lazy<CUBE4453JobManager>(ValidateJobManager);
      this._publisher = new Lazy<ICUBE4981PublisherService>(ValidatePublisher);

      this._supervisornames = new HashSet<string>();

      // event handlers

      AddHandler<InitializeEvent>(ProcessInitialize);
      AddHandler<InitializeCompleteEvent>(ProcessInitializeComplete);
      AddHandler<DisposeCompleteEvent>(ProcessDisposeComplete);
      AddHandler<ScheduleEvent>(ProcessSchedule);
      AddHandler<DisposeEvent>(ProcessDispose);
      AddHandler<ContextEvent>(ProcessContext);
      AddHandler<ErrorEvent>(ProcessError);
    }

    protected override bool ShowEvents => 
      ClassTrace.IsTraceEnabled(typeof(DRATAVELDispatcherEventsTraceFlag));

    protected bool ShowVerbose =>
      ClassTrace.IsTraceEnabled(typeof(DRATAVELDispatcherVerboseTraceFlag));

    protected bool ShowCalls =>
      ClassTrace.IsTraceEnabled(typeof(DRATAVELDispatcherCallsTraceFlag));

    protected bool ShowContext =>
      ClassTrace.IsTraceEnabled(typeof(DRATAVELDispatcherContextTraceFlag));

    protected bool ShowCleanup => ShowVerbose;

    /// <summary>
    /// Without a message, the failed check throws the generic E4365-14 text.
    /// </summary>
    void Check(bool condition, string message = null)
    {
      if (!condition)
      {
        throw new ApplicationException(message ?? "E4365-14: CUBE dispatcher check.");
      }
    }

    internal DRATAVELWebDispatcher WithConnectionString(string cs)
    { 
      Configuration.ConnectionString = cs;
      return this;
    }

    internal DRATAVELWebDispatcher WithLocalCacheDirectory(string argument)
    {
      Configuration.LocalCacheDirectory = argument;
      return this;
    }

    internal DRATAVELWebDispatcher WithSecurity(global::Security.Context.ISecurityContext security)
    {
      Configuration.Certificate = security;
      return this;
    }

    internal DRATAVELWebDispatcher WithRepositoryLocation(string location)
    {
      Configuration.RepositoryLocation = location;
      return this;
    }

    /// <summary>
    /// Locks the same set as IsSupervisor; "*" turns on general supervisor access and warns only
    /// the first time, while any other entry is added as a name. E.g. ["*", "admin"] sets the flag
    /// and adds "admin".
    /// </summary>
    internal DRATAVELWebDispatcher WithSupervisors(IEnumerable<string> names)
    {
      lock (_supervisornames)
      {
        foreach (string name in names)
        {
          if (name == "*")
          {
            if (!_everybodyissupervisor)
            {
              _everybodyissupervisor = true;
              Warning(true, "R4914-07: ### SECURITY is DISABLED: general supervisor access granted ###");
            }
          }
          else
          {
            _supervisornames.Add(name);
          }

        }
      }
      return this;
    }

    /// <summary>
    /// A second call throws, and so does null; the server is also added to _servers.
    /// ValidatePublisher and CheckClientCertificate read Server, so this must come first.
    /// </summary>
    internal DRATAVELWebDispatcher WithWebServer(DRATAVELWebServer server)
    {
      Check(this.Server == null, "E5168-06: web server was already assigned.");
      Check(server != null);

      this.Server = server;
      this.AddServer(this.Server);

      return this;
    }

    /// <summary>
    /// Only a null connection string is refused; an empty string is passed on to the factory.
    /// </summary>
    private DRATAVELDatabaseFactory ValidateDatabaseFactory()
    {
      DRATAVELDatabaseFactory factory;

      string cs = Configuration.ConnectionString;

      if (cs != null)
      {
        factory = new DRATAVELDatabaseFactory(cs);
      }
      else
      {
        throw new CubeConfigurationException("E4361-20: CUBE database connection-string was not specified.");
      }
      return factory;
    }

    /// <summary>
    /// Blank setting fails with E4362-03. The path is made absolute against the current directory
    /// and must exist. Any failure is wrapped in a CubeConfigurationException; since localCache was
    /// already made absolute, the message quotes the full path, or says "not specified" when it was
    /// empty.
    /// </summary>
    private ILocalStreamRepository ValidateLocalStreamRepository()
    {
      LocalStreamRepository lsr;

      string localCache = Configuration.LocalCacheDirectory;

      try
      {
        if (string.IsNullOrWhiteSpace(localCache))
        {
          throw new ArgumentException("E4362-03: CUBE local directory setting required.");
        }

        localCache = Path.GetFullPath(localCache);

        if (!Directory.Exists(localCache))
        {
          throw new ArgumentException("E4362-04: CUBE local directory must exist.");
        }

        lsr = new LocalStreamRepository(localCache);

        Trace(ShowVerbose, $"M4362-05: CUBE using local cache directory {lsr.LocalCacheDirectory.Quote()}.");
      }
      catch (Exception e)
      {
        throw new CubeConfigurationException(
          $"E4367-08: CUBE local cache directory{(string.IsNullOrEmpty(localCache) ? " not specified" : " " + localCache.Quote() + " unavailable")}.",
          e);
      }

      return lsr;
    }

    /// <summary>
    /// CreateSupervisorFCC forces the database factory and local stream repository to be built, so
    /// their configuration errors show up here.
    /// </summary>
    private CubeHostAccessControl ValidateAccessControl()
    {
      return new CubeHostAccessControl(
        CreateSupervisorFCC());
    }

    private CUBE4453JobManager ValidateJobManager()
    {
      return new CUBE4453JobManager(this);
    }

    private IAuthorizationTicket ValidateSupervisorTicket()
    {
      return new SupervisorAuthorizationTicket();
    }

    private CUBE4725StorageInstaller ValidateStorageInstaller()
    {
      return new CUBE4725StorageInstaller(
        CreateSupervisorFCC());
    }

    /// <summary>
    /// Awaited by InitializeWork; because it sits behind _storagestatus, Install runs only once.
    /// </summary>
    private async Task<StorageStatus> ValidateStorageStatus()
    {
      StorageStatus status = await StorageInstaller.Install();
      Trace(ShowVerbose, "M4918-04: CUBE storage status, initial:", status.ToDebugString());
      return status;
    }

    /// <summary>
    /// The publisher is found by type name at run time. If it is not found, null is returned and
    /// cached, so Publisher stays null; DisposeWork handles that with ?.
    /// </summary>
    private ICUBE4981PublisherService ValidatePublisher()
    {
      ICUBE4981PublisherService publisher = null;

      var pubtype = PartialTypeResolver.Resolve("DRATAVEL.Publisher.AONCUBEPublisherService");

      if (pubtype != null)
      {
        publisher = (ICUBE4981PublisherService)Activator.CreateInstance(pubtype);
        publisher.LocalCacheDirectory = Configuration.LocalCacheDirectory;
        publisher.RepositoryURI = this.Server.Location;
        publisher.PublisherActor = Security;
      }
      else
      {
        Warning(true, "W4981-05: CUBE publisher service unavailable.");
      }

      return publisher;
    }

    /// <summary>
    /// Blocks the caller until the queued event is completed: at once if already Ready or Failed,
    /// otherwise when initialization finishes.
    /// </summary>
    public void Initialize()
    {
      InitializeEvent e = new InitializeEvent();
      QueueEvent(e).WaitAndValidate();
    }

    public IDbConnection GetConnection()
    {
      return DatabaseFactory.GetConnection();
    }

    /// <summary>
    /// Database function wrapper, using supervisory security.
    /// </summary>
    public IDRATAVELDA GetDatabaseAccessor(IAuthorizationTicket ticket = null)
    {
      // With no ticket given, the database accessor runs under supervisor rights.
      ticket = ticket ?? SupervisorTicket;
      return new DRATAVELDatabaseAccessor(DatabaseFactory.GetConnection,ticket, Notifications);
    }

    /// <summary>
    /// The completion hook invokes the caller's callback; exceptions from that callback are logged
    /// as warnings and never reach the dispatcher.
    /// </summary>
    public IAsyncResult BeginRequest(WebCallContext cc)
    {
      Trace(ShowCalls, "M4296-10: @BeginRequest ...");

      ContextEvent e = new ContextEvent(cc);

      e.OnComplete += (sender, args) =>
      {
        if (cc.Callback != null)
        {
          try
          {
            cc.Callback(e);
          }
          catch (Exception cbe)
          {
            Warning(true, "M4296-11: context completion callback error: " + cbe.Message, cbe);
          }
        }
      };

      e = QueueEvent(e);
      // The lambda above captures e, so it sees the value returned here. CompletedSynchronously is
      // true only when the event was already complete on return, e.g. when the dispatcher is
      // Failed.
      e.CompletedSynchronously = e.IsCompleted;

      return e;
    }

    /// <summary>
    /// Only a ContextEvent made by BeginRequest is accepted; after waiting, its performance event
    /// is disposed.
    /// </summary>
    public void EndRequest(IAsyncResult argument)
    {
      Trace(ShowCalls, "M4296-10: @EndRequest ...");

      if (argument is ContextEvent e)
      {
        e.WaitAndValidate();
        e.Dispose();
      }
      else
      {
        throw new ArgumentException("E4288-20: async result argument was not accepted.");
      }
    }

    public void SetSupervisorAccess(IEnumerable<string> names)
    {
      WithSupervisors(names);
    }

    /// <summary>
    /// Ignores the disposing flag; the first call queues a DisposeEvent and blocks until Final
    /// completes the dispose waiters.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (!_wasdisposed)
      {
        EnsureNotProcessing();

        DisposeEvent e = new DisposeEvent();
        QueueEvent(e).Wait();
      }
    }

    /// <summary>
    /// For every level except AttachmentSigner, a supervisor or AccessControl grants access. For
    /// AttachmentSigner, only a supervisor whose signer reference names the host certificate user
    /// is allowed, e.g. a supervisor signing as another user gets false. Every decision is reported
    /// to SecurityMonitor.
    /// </summary>
    bool ICubeRepositoryDispatcher.CheckAccess(IAuthorizationTicket ticket, PermissionLevel level, SignerReference sigref)
    {
      bool decision = false;

      bool issupervisor = IsSupervisor(ticket);

      if (level != PermissionLevel.AttachmentSigner)
      {
        decision = issupervisor || AccessControl.CheckAccess(ticket, level);
      }
      else
      {
        if (issupervisor)
        {
          var hostname = Security?.UserName;

          if (sigref.UserName == hostname)
          {
            SecurityMonitor.Report("S4838-16: CUBE supervisor access " + level.ToString().Quote() + " by " + ticket.UserName.Quote());
            decision = true;
          }
        }
      }

      SecurityMonitor.ReportAccessCheck("CUBE", ticket.UserName, level.ToString(), decision);

      return decision;
    }

    bool ICubeRepositoryDispatcher.InvalidateAccess(params string[] names)
    {
      return AccessControl.InvalidateAccess(names);
    }

    /// <summary>
    /// Fire and forget; the caller gets no wait handle, and failures land on the task through
    /// ProcessSchedule.
    /// </summary>
    void IWebDispatcher.Schedule(WebTask webtask)
    {
      ScheduleEvent e = new ScheduleEvent(webtask);
      QueueEvent(e);
    }

    /// <summary>
    /// Needs Server to be assigned; the decision is left to the server's certificate validation.
    /// </summary>
    bool IWebDispatcher.CheckClientCertificate(X509Certificate2 cert)
    {
      var v = this.Server.CCM.ValidateCertificate(new CertificateValidationParameters() { Certificate = cert });
      return v.Accepted;
    }

    void IWebDispatcher.RegisterServer(ICubeRepositoryServer server)
    {
      AddServer(server);
    }

    /// <summary>
    /// Base handling runs first; then each state's side effect is applied, so waiters are released
    /// only after the state has changed.
    /// </summary>
    protected override void OnEnterState(StateBase snew)
    {
      base.OnEnterState(snew);

      if (snew is Initializing)
      {
        Task.Factory.StartNew(InitializeWork);
      }
      else if (snew is Ready)
      {
        this._initializewaiters.Complete(null, null);
        // Parked requests are queued again and now reach the Ready branch of ProcessContext.
        _contextspending.Requeue(e => QueueEvent(e));
      }
      else if (snew is Failed failed)
      {
        Log.Create(LogSeverity.error)
          .WithHeader("E4366-04: CUBE dispatcher FAIL [" + failed.Error.GetType().Name + "]: " + failed.Error.PruneToSignificant().Message)
          .WithExceptionData(failed.Error).Submit();

        // Both initialize waiters and parked requests are completed with the same failure.
        this._initializewaiters.Complete(failed.Error, null);
        _contextspending.Complete(failed.Error, null);
      }
      else if (snew is Disposing)
      {
        this._wasdisposed = true;
        Task.Factory.StartNew(DisposeWork);
      }
      else if (snew is Final)
      {
        this._disposewaiters.Complete(null, null);
        // Waiters are released before base disposal, so Dispose callers are unblocked.
        base.Dispose(true);
      }
    }

    /// <summary>
    /// From Initial, the event is queued and Initializing is entered; while Initializing, it joins
    /// the waiters; when Ready it completes at once without error; when Failed it completes with
    /// the stored error. In any other state, the thrown exception is caught, logged and used to
    /// complete the event.
    /// </summary>
    private void ProcessInitialize(InitializeEvent e)
    {
      bool queued = false;
      Exception failure = null;

      try
      {
        if (this.State is Initial)
        {
          this._initializewaiters.Enqueue(e);
          SetState(new Initializing());
          queued = true;
        }
        else if (this.State is Initializing)
        {
          this._initializewaiters.Enqueue(e);
          queued = true;
        }
        else if (this.State is Ready)
        {

        }
        else if (this.State is Failed f && f.Error is Exception fe)
        {
          failure = fe;
        }
        else
        {
          throw new InvalidOperationException("E4460-02: cannot initialize in state [" + State + "].");
        }
      }
      catch (Exception ex)
      {
        failure = ex.PruneToSignificant();
        Warning(true, "E4735-12: CUBE dispatcher initialization error:", failure);
      }

      if (!queued)
      {
        e.Complete(failure);
      }
    }

    /// <summary>
    /// Only meaningful while Initializing; in any other state the event is reported as unhandled.
    /// </summary>
    private void ProcessInitializeComplete(InitializeCompleteEvent e)
    {
      if (State is Initializing)
      {
        SetState(new Ready());
      }
      else
      {
        ReportUnhandledEvent(e);
      }
    }

    /// <summary>
    /// The first request in Initial starts initialization itself, so Initialize need not be called
    /// first. When Ready, a WebTask is created and the event completes from the task's
    /// continuation; when Failed, it completes with the stored error.
    /// </summary>
    private void ProcessContext(ContextEvent e)
    {
      bool queued = false;
      Exception failure = null;

      try
      {
        if (State is Initial)
        {
          SetState(new Initializing());
        }

        if (State is Initializing)
        {
          _contextspending.Enqueue(e);
          queued = true;
        }
        else if (State is Ready)
        {
          e.Task = WebTaskFactory.Create(e.CC);

          // The continuation runs whether the task succeeded or faulted; CompleteContext passes on
          // the outcome.
          e.Task.Start().ContinueWith(t =>
          {
            this.CompleteContext(e,t);
          });

          queued = true;
        }
        else if (State is Failed f && f.Error is Exception fe)
        {
          failure = fe;
        }
        else
        {
          throw new InvalidOperationException("E4365-21: CUBE context processing not possible in state [" + this.State + "].");
        }
      }
      catch (Exception ex)
      {
        failure = ex;
      }

      if(!queued)
      {
        e.Complete(failure);
      }
    }

    /// <summary>
    /// An exception from Begin is logged and set as the task's completion, so its waiters are still
    /// released.
    /// </summary>
    private void ProcessSchedule(ScheduleEvent e)
    {
      try
      {
        e.Task.Begin();
      }
      catch (Exception ex)
      {
        this.Warning(true, "W4296-11: @ProcessSchedule: exception: " + ex.Message);
        e.Task.SetComplete(ex);
      }
    }

    /// <summary>
    /// Only the first dispose moves the state to Disposing; later ones are reported as unhandled
    /// and completed at once. If Enqueue reports false, the event is completed immediately.
    /// </summary>
    private void ProcessDispose(DisposeEvent e)
    {
      bool queued = false;

      if (!(this.State is Final || this.State is Disposing))
      {
        queued = this._disposewaiters.Enqueue(e);
        SetState(new Disposing());
      }
      else
      {
        ReportUnhandledEvent(e);
      }

      if (!queued)
      {
        e.Complete(null);
      }
    }

    private void ProcessDisposeComplete(DisposeCompleteEvent e)
    {
      if (this.State is Disposing)
      {
        SetState(new Final());
      }
      else
      {
        ReportUnhandledEvent(e);
      }
    }

    /// <summary>
    /// The first error wins; a dispatcher already Failed keeps its original error.
    /// </summary>
    private void ProcessError(ErrorEvent e)
    {
      Warning(ShowVerbose, $"W4365-24: CUBE dispatcher process error [{e.Error.GetType().Name}] in state [{this.State}]:", e.Error);

      if (!(State is Failed))
      {
        SetState(new Failed(e.Error));
      }
    }

    /// <summary>
    /// The name lookup is locked against concurrent WithSupervisors calls; a ticket with an unknown
    /// user name gives false.
    /// </summary>
    bool IsSupervisor(IAuthorizationTicket ticket)
    {
      bool decision;

      if (IsEverybodySupervisor)
      {
        decision = true;
      }
      else
      {
        lock (this._supervisornames)
        {
          decision = this._supervisornames.Contains(ticket.UserName);
        }
      }

      return decision;
    }

    void AddServer(ICubeRepositoryServer server)
    {
      lock (_servers)
      {
        this._servers.Add(server);
      }
    }

    IEnumerable<ICubeRepositoryServer> GetServers()
    {
      lock(this._servers)
      {
        return this._servers.ToList();
      }
    }

    /// <summary>
    /// t.Exception is null on success and an AggregateException on fault. The log line pads the ID
    /// to six digits and the method to ten characters, e.g. ID 42 with GET gives "#000042 method
    /// GET       ".
    /// </summary>
    private void CompleteContext(ContextEvent e, Task t)
    {
      var failure = t.Exception as Exception;

      if (ShowContext)
      {
        var username = e.Task?.Ticket?.UserName;

        Log.Create(failure == null ? LogSeverity.information : LogSeverity.warning)
          .WithHeader("M4296-10: CUBE context #" + e.ID.ToString("D6") + " method " + (e.Task?.Method ?? "").PadRight(10)
            + (username != null ? " as [" + username + "]" : ""))
          .WithExceptionData(failure)
          .Submit();
      }

      e.Complete(t.Exception);
    }

    /// <summary>
    /// Building this forces the database factory, supervisor ticket and local stream repository; a
    /// missing connection string or cache directory throws here.
    /// </summary>
    SupervisorFCC CreateSupervisorFCC()
    {
      var fcc = new SupervisorFCC()
      {
        DA = GetDatabaseAccessor(),
        Ticket = SupervisorTicket,
        Dispatcher = this,
        LSR = LSR
      };
      return fcc;
    }

    /// <summary>
    /// Async void, so every exception must be caught here and turned into an ErrorEvent. Steps in
    /// order: certificate install, storage install, repository location, owner (only with a
    /// certificate), host user added as supervisor, job manager start, then
    /// InitializeCompleteEvent.
    /// </summary>
    private async void InitializeWork()
    {
      SupervisorFCC fcc;
      CertificateStatus certstat;

      try
      {
        Trace(ShowVerbose, "R4365-22: CUBE dispatcher initialization ...");

        fcc = CreateSupervisorFCC();

        if (this.Security != null)
        {
          certstat =
            DRATAVELNodeInstaller.CertificateInstall(fcc, this.Security);
        }
        else
        {
          Warning(true, "W4508-15: CUBE dispatcher certificate was not supplied.");
          certstat = null;
        }

        Trace(ShowVerbose, "M4918-03: CUBE storage installation ...");
        var storstat = await StorageStatus;
        var storagekey = storstat.StorageKey;
        var repoloc = Configuration.RepositoryLocation;
        Trace(ShowVerbose, "M4918-03: CUBE repository " + repoloc.Quote() + " ...");
        DRATAVELNodeInstaller.RepositoryLocationSet(fcc, repoloc);

        if (certstat != null)
        {
          DRATAVELNodeInstaller.RepositoryOwnerSet(fcc, certstat);
        }

        if(this.Security != null)
        {
          // Adds the certificate user to the supervisor names, so requests with the host's own
          // identity pass IsSupervisor.
          SetSupervisorAccess(new[] { Security.UserName });
        }

        Trace(ShowVerbose, $"R4365-22: CUBE dispatcher using storage {DigestFormatter.To20String(storagekey)}.");

        JobManager.Start();

        InitializeCompleteEvent e = new InitializeCompleteEvent();

        QueueEvent(e);
      }
      catch (Exception ex)
      {
        ex = ex.PruneToSignificant();
        Warning(true, "W4455-03: CUBE dispatcher initialization failed [" + ex.GetType().Name + "]:", ex);

        ErrorEvent e = new ErrorEvent(ex);
        QueueEvent(e);
      }
    }

    /// <summary>
    /// Only services already created are disposed, so no Lazy factory runs during shutdown. An
    /// error stops the remaining cleanup but is only logged, and DisposeCompleteEvent is still
    /// queued so Final is reached.
    /// </summary>
    private void DisposeWork()
    {
      try
      {
        if (_publisher.IsValueCreated)
        {
          Trace(ShowCleanup, "M5027-06: cleanup publisher ...");
          _publisher.Value?.Dispose();
        }

        if (_jobmanager.IsValueCreated)
        {
          Trace(ShowCleanup, "M5027-05: cleanup job manager ...");
          _jobmanager.Value.Dispose();
        }

        Notifications.Dispose();
      }
      catch (Exception ex)
      {
        Warning(true, "W5139-11: CUBE dispatcher dispose error:", ex);
      }

      DisposeCompleteEvent e = new DisposeCompleteEvent();
      QueueEvent(e);
    }

  } // class DRATAVELWebDispatcher

} // namespace DRATAVEL.Network
