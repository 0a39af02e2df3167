/*
 * Drives a repository setup as an event-driven state machine: Run queues a RunEvent, the status
 * file in the working directory is checked, and then each screen state asks the STK executive to
 * show a screen. Answers come back from background tasks as queued ResultEvents, and ProcessResult
 * picks the next state from them. The certificate path builds an RSA self-signed certificate on a
 * worker task, adds it to the local machine personal store, and keeps its thumbprint. Any
 * ErrorEvent moves the machine into Failed, which passes the error to the queue holding the
 * pending RunEvent.
 */
using System;
using System.IO;
using System.Linq.Expressions;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Xml;

using Common;
using Common.Stateful;

using DRATAVEL.UI.STK;


namespace DRATAVEL.Setup
{
  public partial class CUBE4730RepositoryInstaller
    : StatefulObject
  {
    /// <summary>
    /// Holds the RunEvent accepted in Initial so that its task stays pending while the flow runs;
    /// entering Failed hands this queue the failure's error.
    /// </summary>
    private readonly WaitableEventQueue<RunEvent> _rqueue;
    private readonly Lazy<IStkDevice> _device;
    /// <summary>
    /// Both are created on first use, so the flow resource is only loaded once a screen is shown,
    /// and building the executive also creates the device.
    /// </summary>
    private readonly Lazy<StkExecutive> _stk;


    public IStkDevice Device
    {
      get { return _device.Value;  }
    }


    /// <summary>
    /// Combined with WorkingDirectory in LoadInstallationStatusFile to locate the status document.
    /// </summary>
    public string InstallationStatusFileName
    {
      get { return "cube-installation-status.xml"; }
    }


    public string WorkingDirectory
    {
      get;
    }


    protected StkExecutive STK
    {
      get { return _stk.Value; }
    }


    public DRATAVELInstallationType InstallationType
    {
      get;
      private set;
    }


    /// <summary>
    /// Set by ProcessShow to the screen just requested from the STK executive; LeaveScreen clears
    /// it.
    /// </summary>
    protected string CurrentScreen
    {
      get;
      private set;
    }


    public string RepositoryDnsName
    {
      get;
      private set;
    }


    public string KeyAlgorithm
    {
      get;
      private set;
    }


    /// <summary>
    /// Set only when a CertificateCreatedEvent arrives in S_CertificateSelfSigned; ExportToStore
    /// reads it.
    /// </summary>
    public X509Certificate2 CertificateJustCreated
    {
      get;
      private set;
    }


    /// <summary>
    /// Hex hash string (thumbprint) of the certificate added to the store, set in
    /// S_SaveCertificate.
    /// </summary>
    public string CertificateReference
    {
      get;
      private set;
    }



    public CUBE4730RepositoryInstaller(string directory)
    {
      // Fails before any handler is registered, so a bad directory leaves no half-built installer.
      if (!Directory.Exists(directory))
      {
        throw new DirectoryNotFoundException("E4731-07: working directory not found.");
      }
      WorkingDirectory = directory;
      
      _stk = new Lazy<StkExecutive>(ValidateStk);
      _device = new Lazy<IStkDevice>(ValidateDevice);

      _rqueue = new WaitableEventQueue<RunEvent>();
      // Each event type gets one handler; ShowEvent handling is what turns screen states into
      // visible screens.
      this.AddHandler<RunEvent>(ProcessRun);
      this.AddHandler<InstallationFoundEvent>(ProcessInstallationFound);
      this.AddHandler<InstallationNotPresentEvent>(ProcessInstallationNotPresent);
      this.AddHandler<CertificateCreatedEvent>(ProcessCertificateCreated);
      this.AddHandler<CertificateToStoreEvent>(ProcessCertificateToStore);
      this.AddHandler<ResultEvent>(ProcessResult);
      this.AddHandler<ErrorEvent>(ProcessError);
      
      this.AddHandler<ShowEvent>(ProcessShow);
    }


    protected override bool ShowEvents
    {
      get { return true;  }
    }


    protected override bool ShowState
    {
      get { return true; }
    }


    protected void Check(bool condition, string message)
    {
      if (!condition)
      {
        throw new ApplicationException(message);
      }
    }


    private IStkDevice ValidateDevice()
    {
      return new StkConsoleDevice();
    }


    private StkExecutive ValidateStk()
    {
      var flow = StkFactory.LoadFromResource(@"CubeRepositorySetupFlow.xml");
      return new StkExecutive(Device, flow);
    }


    /// <summary>
    /// S_CheckExisting reads the status file, any screen state shows its screen, and Failed hands
    /// the error to the run queue.
    /// </summary>
    protected override void OnEnterState(StateBase? snew)
    {
      base.OnEnterState(snew);
      switch (snew)
      {
        case S_CheckExisting _:
          ReadInstallationStatus();
          break;

        case StateWithScreen:
          EnterScreen(snew);
          if (snew is S_CertificateSelfSigned)
          {
            // Certificate generation runs off the event thread; ValidateSelfSignedCertificate
            // reports its own success or failure as queued events, so the discarded task is not
            // awaited.
            _ = Task.Factory.StartNew(ValidateSelfSignedCertificate);
          }
          break;

        case Failed failed:
          _rqueue.Complete(failed.Error);
          break;
          
        default:
          break;
      }
    }


    private void EnterScreen(StateBase? snew)
    {
      // The screen name is the state class name minus its prefix, e.g. S_InstallChoice shows
      // "InstallChoice".
      EnterScreen(snew!.GetType().Name.TrimPrefix("S_"));
    }


    private void EnterScreen(string screen)
    {
      Trace($"M4731-11: enter screen {screen.Quote()} ...");
      QueueEvent(new ShowEvent(screen));
    }


    private void LeaveScreen()
    {
      CurrentScreen = null;
    }


    // We are running on a background thread of the STK executive
    // So we cannot directly modify the state

    private void QueueResult(Task<StkResult> task)
    {
      // A faulted Show task becomes an ErrorEvent carrying its exception; otherwise its StkResult
      // is queued.
      if (task.Exception is Exception e)
      {
        QueueEvent(new ErrorEvent(e));
      }
      else
      {
        QueueEvent(new ResultEvent(task.Result));
      }
    }
    
    
    private void ProcessRun(RunEvent e)
    {
      // queued stays false unless the event was accepted into the run queue; in that case it is
      // completed at once, with the error if one was thrown.
      var queued = false;
	    Exception? error = null;
      try
      {
        // A run is accepted only from Initial; any later state makes the returned task end with an
        // InvalidOperationException.
        if (State is Initial)
        {
          SetState(new S_CheckExisting());
          queued = _rqueue.Enqueue(e);
        }
        else
        {
          throw new InvalidOperationException($"E4731-10: CUBE cannot run in state [{State}].");
        }
      }
      catch (Exception x)
      {
        error = x;
      }
      if (!queued)
      {
        e.Complete(error);
      }
    }

    
    private void ProcessInstallationNotPresent(InstallationNotPresentEvent e)
    {
      switch (State)
      {
        // Only meaningful while checking; in any other state the event is reported as unhandled.
        case S_CheckExisting:
          SetState(new S_InstallChoice());
          break;
          
        default:
          ReportUnhandledEvent(e);
          break;
      }
    }
    
    
    private void ProcessCertificateCreated(CertificateCreatedEvent e)
    {
      switch (State)
      {
        case S_CertificateSelfSigned:
          CertificateJustCreated = e.Certificate;
          SetState(new S_SaveCertificate());
          break;

        default:
          ReportUnhandledEvent(e);
          break;
      }
    }


    private void ProcessCertificateToStore(CertificateToStoreEvent e)
    {
      switch (State)
      {
        case S_SaveCertificate:
          // The export runs here on the state machine's thread before moving to the path
          // confirmation screen; if it throws, the state does not change.
          CertificateReference = ExportToStore();
          SetState(new S_InstallPathConfirm());
          break;

 
        default:
          ReportUnhandledEvent(e);
          break;
      }
    }


    private void ProcessShow(ShowEvent e)
    {
      try
      {
        CurrentScreen = e.Screen;
        // Show's result is continued into QueueResult so that the answer returns as a ResultEvent
        // instead of changing state from the STK thread.
        _ = STK.Show(e.Screen).ContinueWith(QueueResult);
      }
      catch (Exception x)
      {
        // Synchronous failures from Show, including building the lazy executive, end in Failed
        // through an ErrorEvent.
        QueueError(x);
      }
    }

    
    private void ProcessResult(ResultEvent e)
    {
      // A declined certificate screen returns to the installation choice; declining any other
      // screen aborts the whole run through Failed.
      if (!e.Result.Accepted)
      {
        switch (State)
        {
          case S_InstallCertificate:
            SetState(new S_InstallChoice());
            break;

	      default:
            QueueError(new ApplicationException("E4731-08: CUBE installation aborted."));
          break;
        }
      }
      else switch (State)
      {
        case S_InstallChoice:
          // Selection 1 means Distributed; 0 and any other value fall back to Standalone.
          switch (e.Result.Selection)
          {
            case 0:
            default:
              InstallationType = DRATAVELInstallationType.Standalone;
              break;

            case 1:
              InstallationType = DRATAVELInstallationType.Distributed;
              break;
          }
          SetState(new S_InstallCertificate());
          break;

        case S_InstallCertificate:
          // Selection 0 starts a new certificate request; any other value goes to selecting an
          // existing certificate.
          switch (e.Result.Selection)
          {
            case 0:
              SetState(new S_CertificateRequestName());
              break;

            default:
              SetState(new S_CertificateSelect());
              break;
          }
          break;


        case S_CertificateRequestName:
          // A valid host name is kept; an empty answer goes back one step; any other text warns
          // and shows the same screen again through a new ShowEvent.
          if (IsValidRepositoryDnsName(e.Result.Text!))
          {
            RepositoryDnsName = e.Result.Text!;
            SetState(new S_CertificateRequestAlgorithm());
          }
          else if (string.IsNullOrEmpty(e.Result.Text))
          {
            SetState(new S_InstallCertificate());
          }
          else
          {
            Warning($"W4731-12: repository DNS name was not accepted.");
            EnterScreen(State);
          }
          break;


        case S_CertificateRequestAlgorithm:
          // The text is stored unchecked here; CreateKeyPair later rejects anything but "RSA2048",
          // which ends the run in Failed.
          if (e.Result.Selection == 0)
          {
            KeyAlgorithm = e.Result.Text!;
            SetState(new S_CertificateAuthorityChoice());
          }
          else
          {
            Warning($"W4731-14: algorithm was not supported.");
            EnterScreen(State);
          }
          break;

        case S_CertificateAuthorityChoice:
          switch (e.Result.Selection)
          {
            case 0:
              SetState(new S_CertificateSelfSigned());
              break;

            case 1:
              Warning($"E4731-13: authority choice was not supported.");
              EnterScreen(State);
              break;
          }
          break;

        case S_SaveCertificate:
          if (e.Result.Selection == 0)
          {
            // Export is deferred to its own event, so ProcessCertificateToStore does the store
            // work and the state change.
            QueueEvent(new CertificateToStoreEvent());
          }
          else
          {
            Warning($"E4734-04: key store selection was not supported.");
            EnterScreen(State);
          }
          break;

        default:
          ReportUnhandledEvent(e);
          break;
      }
    }
    
    
    private void ProcessError(ErrorEvent e)
    {
      // Only the first error moves to Failed; later errors are reported as unhandled and do not
      // replace it.
      switch (State)
      {
        case Failed _:
          ReportUnhandledEvent(e);
          break;
          
        default:
          SetState(new Failed(e.Error));
          break;
      }
    }


    #region Public Interface

    /// <summary>
    /// The returned task belongs to the queued RunEvent; ProcessRun and the Failed state are the
    /// places shown that finish it.
    /// </summary>
    public Task<int> Run()
    {
      var e = new RunEvent();
      QueueEvent(e);
      return e.Task;
    }

    #endregion


    AsymmetricAlgorithm CreateKeyPair()
    {
      AsymmetricAlgorithm key;
      
      // Only the exact text "RSA2048" is accepted, giving a 2048-bit RSA key.
      if (KeyAlgorithm == "RSA2048")
      {
        key = RSA.Create(2048);
      }
      else
      {
        throw new NotSupportedException($"E4732-03: algorithm {KeyAlgorithm.Quote()} was not supported.");
      }

      Trace($"M4734-03: created key-pair [{key}] ...");

      return key;
    }


    CertificateRequest CreateCertificateRequest()
    {
      // The subject is CN set to the repository DNS name, encoded as UTF-8.
      var subject = new X500DistinguishedName(
        $"CN={RepositoryDnsName}",
        X500DistinguishedNameFlags.ForceUTF8Encoding
      );
      var pair = CreateKeyPair();
      var algorithm = HashAlgorithmName.SHA256;
 
      CertificateRequest request;

      // RSA keys are signed with SHA-256 and PKCS#1 v1.5 padding; the type check guards against
      // other key kinds.
      if (pair is RSA rsa)
      {
        request = new CertificateRequest(
          subject,
          rsa,
          algorithm,
          RSASignaturePadding.Pkcs1
        );
      }
      else
      {
        throw new NotSupportedException($"E4732-04: asymmetric key [{pair}] was not supported.");
      }
      Trace($"M4734-03: created certificate request [{request}] ...");
      return request;
    }


    void ValidateSelfSignedCertificate()
    {
      try
      {
        var request = CreateCertificateRequest();
        var today = DateTime.UtcNow;
        // Validity starts at midnight UTC of today and ends 100 days later, e.g. a run at 15:42
        // UTC gives 00:00 today to 00:00 on day 100.
        today = new DateTime(today.Year, today.Month, today.Day, 0, 0, 0, DateTimeKind.Utc);
        today = today.ToUniversalTime();
        var notbefore = new DateTimeOffset(today);
        var notafter = new DateTimeOffset(today).AddDays(100);
        
        // The self-signed certificate carries its private key, which ExportToStore needs for the
        // PFX export.
        var certificate = request.CreateSelfSigned(notbefore, notafter);

        // Success and failure both return as queued events, because this method runs on a worker
        // task.
        QueueEvent(new CertificateCreatedEvent(certificate));
      }
      catch (Exception x)
      {
        QueueEvent(new ErrorEvent(x));
      }
    }


    string ExportToStore()
    {
      string thumbprint;
      using (var store = new X509Store("MY", StoreLocation.LocalMachine))
      {
        store.Open(OpenFlags.ReadWrite);
        // Re-importing the PFX with MachineKeySet and PersistKeySet keeps the private key in
        // machine key storage for the copy added to the store.
        var persisted = new X509Certificate2(
          CertificateJustCreated.Export(X509ContentType.Pfx),
          (string?)null,
          X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet
        );
        store.Add(persisted);
        // The thumbprint comes from the created certificate, which is the same certificate as the
        // stored copy, so the hashes match.
        thumbprint = CertificateJustCreated.GetCertHashString();
      }
      return thumbprint;
    }


    private void ReadInstallationStatus()
    {
      try
      {
        var status = LoadInstallationStatusFile();
        // A missing file leaves an empty document, so IsInstalled is false and the setup flow
        // starts; load errors end in Failed.
        if (status.IsInstalled)
        {
          QueueEvent(new InstallationFoundEvent(status));
        }
        else
        {
          QueueEvent(new InstallationNotPresentEvent());
        }
      }
      catch (Exception x)
      {
        QueueEvent(new ErrorEvent(x));
      }

      InstallationStatus LoadInstallationStatusFile()
      {
        var status = new InstallationStatus();
        var path = Path.Combine(WorkingDirectory, InstallationStatusFileName);
        if (File.Exists(path))
        {
          status.Load(path);
        }
        return status;
      }
    }


    private void QueueError(Exception error)
    {
      QueueEvent(new ErrorEvent(error));
    }


    private bool IsValidRepositoryDnsName(string qname)
    {
      return qname.ValidateHostName();
    }


    /// <summary>
    /// Entering any subclass shows a screen named after that state, through OnEnterState.
    /// </summary>
    abstract class StateWithScreen
      : StatefulObject.StateBase
    {}


    /// <summary>
    /// A non-screen state used while the status file is being read.
    /// </summary>
    class S_CheckExisting
      : StateBase
    {}
    

    class S_InstallChoice
      : StateWithScreen
    {}
    
    
    class S_InstallCertificate
      : StateWithScreen
    {}


    class S_CertificateRequestName
      : StateWithScreen
    {}


    class S_CertificateRequestAlgorithm
      : StateWithScreen
    {}


    class S_CertificateAuthorityChoice
      : StateWithScreen
    {}


    class S_CertificateSelfSigned
      : StateWithScreen
    {}


    class S_CertificateSelect
      : StateWithScreen
    {}


    class S_SaveCertificate
      : StateWithScreen
    {}

    
    class S_InstallPathConfirm
      : StateWithScreen
    {}


    class Failed
      : StateBase
    {
      public Exception Error { get; }

      public Failed(Exception error)
      {
        Error = error;
      }
    }


    /// <summary>
    /// Waitable event whose task Run returns to the caller.
    /// </summary>
    class RunEvent
      : WaitableEventTaskBase<int>
    { }


    class ShowEvent
      : EventBase
    {
      public string Screen { get; }
      
      public ShowEvent(string screen)
      {
        Screen = screen;
      }
    }


    class ResultEvent
      : EventBase
    {
      public StkResult Result { get; }

      public ResultEvent(StkResult result)
      {
        Result = result;
      }
    }


    class InstallationFoundEvent
      : EventBase
    {
      public InstallationStatus Status { get; }

      public InstallationFoundEvent(InstallationStatus status)
      {
        Status = status;
      }
    }


    class InstallationNotPresentEvent
      : EventBase
    {}
    

    class CertificateCreatedEvent
      : EventBase
    {
      public X509Certificate2 Certificate { get; }

      public CertificateCreatedEvent(X509Certificate2 result)
      {
        Certificate = result;
      }
    }


    class CertificateToStoreEvent
     : EventBase
    { }


    class ErrorEvent
      : EventBase
    {
      public Exception Error { get; }

      public ErrorEvent(Exception error)
      {
        Error = error;
      }
    }



    class InstallationStatus
      : XmlDocument
    {
      /// <summary>
      /// Installed means the status file existed and was loaded with a root element.
      /// </summary>
      public bool IsInstalled
      {
        get { return DocumentElement is not null; }
      }
    }


  }
}
