using System;
using System.Configuration;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Common;
using Common.Data;
using Common.Logging;
using Communication.Client.WebSocket;
using Communication.Server.RSH4581;
using BRIVOTEC.Consensus.Client;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Security;
using DRATAVEL.Diagnostics;
using DRATAVEL.Network;
using DRATAVEL.Security;
using MIF.Diagnostics;
using Security;
using Security.Context;
using Security.Interfaces.Passwords;
using Security.P4363;
using SQL2DB;
using SQL2DB.Interop;
using DORLERIA.Collections;
using DORLERIA.Configuration;
using DORLERIA.Diagnostics;
using DORLERIA.FileSystems;
using DORLERIA.Management;
using DORLERIA.Repositories;
using DORLERIA.Security;
using DORLERIA.Security.Abstract;
using DORLERIA.Security.Data;
using DORLERIA.Shell;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Commands;
using DORLERIA.Shell.Data;
using DORLERIA.Shell.Drivers.WinFSP;
using DORLERIA.Shell.Model;
using DORLERIA.Web.DAV;

namespace DORLERIA.Shell
{
    public partial class DORLERIAShellProgram : MarshalByRefObject, IDisposable
    {
        /// <summary>
        /// hashes of certificates already accepted in promiscuous mode, kept only so that each one
        /// is logged once.
        /// </summary>
        private readonly HashSet<string> _certspassed = new HashSet<string>();

        private readonly Lazy<VersatileCommandLineParser> _commandlineparser;

        private readonly Lazy<CommandParser> _commandparser;

        private readonly Lazy<ICollectionManager> _workspace;

        private readonly Lazy<DORLERIAShellParameters> _configurationparameters;

        private readonly Lazy<DORLERIAShellParameters> _parameters;

        private readonly DORLERIAShellParameters _clp;

        private Lazy<IRepositoryLocator> _defaultrepository;

        private IRepositoryLocator _homerepository;

        private readonly Lazy<LocalFileSystemProjector> _localfs;

        private IFileSystemProjector _selectedfs;

        private Lazy<IFileSystemProjector> _fs;

        private Lazy<ISecurityContext> _security;

        private ShellSecurityParameters _secpar;

        private ISecurityContext _givensecurity;

        private readonly Lazy<AONDAVWebServer> _server;

        private readonly Lazy<X509Certificate2> _scert;

        private X509Certificate2 _argcert;

        private readonly Lazy<ILogFollower> _logforwarder;

        private readonly Lazy<string> _logdestination;

        private IAONProtectionService _givenprotection;

        private readonly Lazy<IAONProtectionService> _protection;

        private readonly Lazy<ICertificateManager> _certificates;

        private readonly Lazy<string> _containerlocation;

        private string _givencontainerlocation;

        private RemoteShellServer _rshserver;

        private readonly Lazy<bool> _isinstalled;

        private readonly Lazy<string> _projectdirectory;

        private readonly Lazy<LibraryStatus> _libdbstatus;

        private LogSeverity _baseseverity;

        private bool _isverbose;

        private readonly Lazy<string> _programname;

        private readonly Lazy<WinFSPServiceManager> _fspmanager;

        private readonly Lazy<IPAddress> _serveraddress;

        private readonly Lazy<string> _configurationfile;

        private string _givenconfigurationfile;

        private readonly Lazy<string> _workingdirectory;

        private string _givenworkingdirectory;

        private bool _showcleanup;

        private int _id;

        public bool AutoLogin { get; set; }

        public bool AutoMount { get; set; }

        public DORLERIAShellParameters ActualParameters
        {
            get
            {
                return _parameters.Value;
            }
        }

        public ICertificateManager Certificates
        {
            get
            {
                return _certificates.Value;
            }
        }

        public PfxCertificateValidator CertificateValidator
        {
            get
            {
                return Protection.Validator;
            }
        }

        public string CollectionURI
        {
            get
            {
                return ActualParameters.CollectionURI;
            }
        }

        protected List<string> CommandFiles { get; }

        public DORLERIAShellParameters CommandLineParameters
        {
            get
            {
                return _clp;
            }
        }

        protected VersatileCommandLineParser CommandLineParser
        {
            get
            {
                return _commandlineparser.Value;
            }
        }

        CommandParser CommandParser
        {
            get
            {
                return _commandparser.Value;
            }
        }

        public string ConfigurationFile
        {
            get
            {
                return _configurationfile.Value;
            }
            set
            {
                SetConfigurationFile(value);
            }
        }

        public string ConfigurationFileDefault
        {
            get
            {
                return "aonsh.config";
            }
        }

        public DORLERIAShellParameters ConfigurationParameters
        {
            get
            {
                return _configurationparameters.Value;
            }
        }

        public string ConnectionString { get; set; }

        public string ContainerLocation
        {
            get
            {
                return _containerlocation.Value;
            }
            set
            {
                SetContainerLocation(value);
            }
        }

        public IRepositoryLocator DefaultRepository
        {
            get
            {
                return _defaultrepository.Value;
            }
            set
            {
                SetDefaultRepository(value);
            }
        }

        public bool DisableLogForwarding { get; set; }

        public bool DisableLibraryDetection { get; set; }

        public bool EnableDAV { get; set; }

        protected bool EnableMIF { get; set; }

        protected bool EnableFSP { get; set; }

        public IFileSystemProjector FS
        {
            get
            {
                return _fs.Value;
            }
            set
            {
                SetCurrentProjector(value);
            }
        }

        private WinFSPServiceManager FspManager
        {
            get
            {
                return _fspmanager.Value;
            }
        }

        bool HasApplication { get; set; }

        protected bool IsInstalled
        {
            get
            {
                return _isinstalled.Value;
            }
        }

        public bool IsInteractive { get; set; }

        public bool IsWorkspaceCreated
        {
            get
            {
                return _workspace.IsValueCreated;
            }
        }

        public bool IsSilent { get; set; }

        public LibraryStatus LIBDBStatus
        {
            get
            {
                return _libdbstatus.Value;
            }
        }

        public IFileSystemProjector LocalFS
        {
            get
            {
                return _localfs.Value;
            }
        }

        public string LogDestination
        {
            get
            {
                return _logdestination.Value;
            }
        }

        public string LogDestinationDefault
        {
            get
            {
                return "https://log-collector.example:42102/";
            }
        }

        protected ILogFollower LogForwarder
        {
            get
            {
                return _logforwarder.Value;
            }
        }

        public string ProgramName
        {
            get
            {
                return _programname.Value;
            }
        }

        public string ProjectDirectory
        {
            get
            {
                return _projectdirectory.Value;
            }
        }

        public bool PromiscuousTls { get; set; }

        public IAONProtectionService Protection
        {
            get
            {
                return _protection.Value;
            }
            set
            {
                SetProtection(value);
            }
        }

        void SetProtection(IAONProtectionService value)
        {
            // the same rule applies to protection: it can be assigned only before the service is
            // first created.
            if (_protection.IsValueCreated)
            {
                throw new InvalidOperationException("E5258-12: protection service already created.");
            }

            _givenprotection = value;
        }

        protected RepositoryManager RM
        {
            get
            {
                return RepositoryManager.Instance;
            }
        }

        protected bool RunInBackground { get; private set; }

        public ISecurityContext Security
        {
            get
            {
                //
                // shell security may be set before workspace is created.
                //
                var security = _security.Value;

                // reading Security never creates the workspace: when no own context exists it
                // falls back to the workspace default only if the workspace already exists, and
                // returns null otherwise.
                if (security == null)
                {
                    if (!_workspace.IsValueCreated)
                    {
                        // return null in case there is no security context avaiable.
                        return null;
                    }

                    security = _workspace.Value.DefaultSecurity;
                }

                return security;
            }
            set
            {
                SetSecurity(value);
            }
        }

        public ShellSecurityParameters SecurityParameters
        {
            get
            {
                return _secpar;
            }
            set
            {
                SetSecurity(value);
            }
        }

        public AONDAVWebServer Server
        {
            get
            {
                return _server.Value;
            }
        }

        public IPAddress ServerAddress
        {
            get
            {
                return _serveraddress.Value;
            }
        }

        public X509Certificate2 ServerCertificate
        {
            get
            {
                return _scert.Value;
            }
            set
            {
                SetServerCertificate(value);
            }
        }

        protected bool ShowHelpOnly { get; private set; }

        protected ManualResetEvent StopSignal { get; }

        protected bool UseCollectionManager { get; private set; }

        public string WorkingDirectory
        {
            get
            {
                return _workingdirectory.Value;
            }
            set
            {
                SetWorkingDirectory(value);
            }
        }

        public ICollectionManager Workspace
        {
            get
            {
                return _workspace.Value;
            }
        }

        /// <summary>
        /// the lazies only capture factories, and nothing is evaluated here. the guarded setters
        /// (working directory, configuration file, container location, protection, server
        /// certificate) therefore succeed until the first read of their value.
        /// </summary>
        public DORLERIAShellProgram()
        {
            _id = ObjectNumberFactory.GetNextID();

            //
            //the configuration reader is a singleton.
            //
            //the DORLERIA instance must not to reuse configurations that could have been assigned from another instance
            //earlier.
            //
            DORLERIAConfiguration.Reset();

            StopSignal = new ManualResetEvent(false);

            _commandlineparser = new Lazy<VersatileCommandLineParser>(ValidateCommandLineParser);

            _commandparser = new Lazy<CommandParser>(() =>
            {
                return new CommandParser();
            });

            _workspace = new Lazy<ICollectionManager>(ValidateWorkspace);

            _parameters = new Lazy<DORLERIAShellParameters>(ValidateParameters);

            _configurationparameters = new Lazy<DORLERIAShellParameters>(ValidateConfigurationParameters);

            _certificates = new Lazy<ICertificateManager>(ValidateCertificateManager);

            _fspmanager = new Lazy<WinFSPServiceManager>(ValidateFspServiceManager);

            _scert = new Lazy<X509Certificate2>(ValidateServerCertificate);

            _logforwarder = new Lazy<ILogFollower>(ValidateLogForwarder);

            _projectdirectory = new Lazy<string>(ValidateProjectDirectory);

            _serveraddress = new Lazy<IPAddress>(ValidateServerAddress);

            _libdbstatus = new Lazy<LibraryStatus>(ValidateLIBDBStatus);

            _programname = new Lazy<string>(ValidateProgramName);

            _server = new Lazy<AONDAVWebServer>(ValidateServer);

            _configurationfile = new Lazy<string>(ValidateConfigurationFile);

            _workingdirectory = new Lazy<string>(ValdidateWorkingDirectory);

            _clp = new DORLERIAShellParameters();

            _localfs = new Lazy<LocalFileSystemProjector>(ValidateLocalFileSystem);

            _protection = new Lazy<IAONProtectionService>(ValidateProtectionService);

            _containerlocation = new Lazy<string>(ValidationContainerLocation);

            _isinstalled = new Lazy<bool>(ValidateInstallation);

            _logdestination = new Lazy<string>(ValidateLogDestination);

            // auto login and the collection manager are on by default; -a- turns auto login off
            // before the workspace reads it.
            AutoLogin = true;

            UseCollectionManager = true;

            CommandFiles = new List<string>();

            //
            // the following settings are dependent on the previously assigned configurations.
            //
            InvalidateDefaultRepository();

            InvalidateFileSystem();

            InvalidateSecurity();
        }

        public bool Verbose
        {
            get
            {
                return _isverbose;
            }
            set
            {
                SetVerbose(value);
            }
        }

        public bool VeryVerbose { get; set; }

        public bool ShowValidation { get; set; }

        public bool ShowCleanup
        {
            get
            {
                // cleanup tracing is also shown while the cleanup trace flag is on, whatever was
                // assigned.
                return _showcleanup || ClassTrace.IsTraceEnabled(typeof(DORLERIAShellCleanupTraceFlag));
            }
            set
            {
                _showcleanup = value;
            }
        }

        protected bool PrintToLog
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// e.g. "DORLERIAShellProgram(7)"; the number tells shell instances apart in traces.
        /// </summary>
        public override string ToString()
        {
            return GetType().Name + "(" + _id.ToString() + ")";
        }

        public void Print(string message, LogSeverity severity = LogSeverity.unspecified)
        {
            if (PrintToLog)
            {
                // an unspecified severity is logged as network.
                severity = severity == LogSeverity.unspecified ? LogSeverity.network : severity;

                // a log message needs a header: an empty print (an empty listing) prints nothing.
                if (!string.IsNullOrWhiteSpace(message))
                {
                    Log.Create(severity).WithHeader(message).Submit();
                }
            }
            else
            {
                if (!IsSilent)
                {
                    Console.WriteLine(message);
                }
            }
        }

        protected void Warning(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.CreateWarning().WithHeader(message).WithData(data).Submit();
            }
        }

        protected void Warning(string message, params object[] data)
        {
            Warning(true, message, data);
        }

        protected void Error(string message, params object[] data)
        {
            Log.CreateError().WithHeader(message).WithData(data).Submit();
        }

        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Trace(condition, LogSeverity.debug, message, data);
            }
        }

        protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
        {
            if (condition)
            {
                // the instance name is padded to 30 characters so that messages line up.
                Log.Create(severity).WithHeader("[{0,-30}] {1}",this,message).WithData(data).Submit();
            }
        }

        /// <summary>
        /// an unresolvable name warns instead of throwing, so one unknown flag does not stop
        /// startup.
        /// </summary>
        void SetTraceFlagsByName(params string[] names)
        {
            foreach (var c in names)
            {
                if (PartialTypeResolver.TryResolve(c, null, out var type))
                {
                    ClassTrace.SetTrace(type, true);
                }
                else
                {
                    Warning("Q4809-05: DORLERIA trace-flag " + c.SQLIDQuote() + " was unsupported.");
                }
            }
        }

        /// <summary>
        /// known names enable groups of trace flags by type name; any other name is resolved as a
        /// type name, and a name that does not resolve only warns.
        /// </summary>
        internal void SetTraceFlag(string traceflag, bool enable = true)
        {
            Trace(Verbose, "M4996-06: " + (enable ? "enable" : "disable") + " trace-flag " + traceflag.Quote() + " ...");

            switch (traceflag)
            {
            case "cube":
                ClassTrace.SetTrace(typeof(DRATAVELClientIOTraceFlag), enable);
                break;

            //
            // APPLICATION
            //
            case "app":
                SetTraceFlagsByName("ChatOperationTraceFlag");
                SetTraceFlagsByName("DORLERIAInstructionVerboseTraceFlag");

                break;

            //
            // USER INTERFACE, WEB INTERFACE
            //
            case "ui":

                SetTraceFlagsByName("ChatShowUITraceFlag");
                
                break;

            case "validation":
                ShowValidation = true;
                break;

            case "mif":
                Trace(true, "M4861-03: enabling MIF trace ...");
                ClassTrace.SetTrace(typeof(MIComponentIOTraceFlag), true);
                break;

            // 
            // NETWORK STREAMS IO
            //
            case "nsio":
                ClassTrace.SetTrace(typeof(AONDBIOTraceFlag), true);
                break;

            //
            // REPLICATION
            //
            case "replication":
                SetTraceFlagsByName("DORLERIAReplicationVerboseTraceFlag");
                break;

            //
            // CERTIFICATES
            //
            case "certs":
            case "certificates":
                SetTraceFlagsByName("DORLERIACertificateResolverTraceFlag");
                SetTraceFlagsByName("DORLERIACertificateManagerTraceFlag");
                SetTraceFlagsByName("DORLERIACertificateChainTraceFlag");
                break;

            //
            // PROCESS OPERATIONS
            //
            case "ops":
            case "op":
            case "operations":
                SetTraceFlagsByName("ChatOperationTraceFlag");
                break;

            //
            // MANIFEST
            //
            case "manifest":
                SetTraceFlagsByName("ChatManifestOperationTraceFlag");
                break;

            case "disable-ad":
                //
                // TEST: disable advertisment locations.
                //
                if (ClassTrace.SetTrace(typeof(DORLERIADisableAdvertisementLocationsTraceFlag), true))
                {
                    Warning("R4976-02: repository advertisement disabled.");
                }
                break;

            //
            // NETWORK
            //
            case "net":
            case "network":
                SetTraceFlagsByName("WebSocketClientSetupTraceFlag");
                SetTraceFlagsByName("CubeRepositoryFinder");
                break;

            case "server":
                SetTraceFlagsByName("HttpServerVerboseTraceFlag");
                break;

            // 
            // CACHE
            //
            case "cache":
                SetTraceFlagsByName("DORLERIALocalStreamRepositoryTraceFlag");
                SetTraceFlagsByName("DORLERIALocalStreamInsertTraceFlag");
                break;

            //
            // TRUST TRACE
            //
            case "trust":
                SetTraceFlagsByName("DORLERIATrustMonitorTraceFlag");
                break;

            default:
                if (PartialTypeResolver.TryResolve(traceflag, null, out var type))
                {
                    ClassTrace.SetTrace(type, enable);
                }
                else
                {
                    Warning("W4273-08: trace option " + traceflag.Quote() + " was not understood.");
                }
                break;
            }
        }

        /// <summary>
        /// acts only on a change. enabling saves the current minimum severity and lowers it to
        /// debug, and disabling restores it; with IsSilent the global severity is left untouched
        /// both ways.
        /// </summary>
        void SetVerbose(bool verbose = true)
        {
            if (_isverbose != verbose)
            {
                // the assignment inside the condition both stores the new value and tests it.
                if (_isverbose = verbose)
                {
                    ShowCleanup = true;

                    ClassTrace.SetTrace(typeof(DORLERIAWarningsTraceFlag), true);

                    //
                    // the shell overrides rather global configuration settings by activating verbose tracing.
                    //
                    _baseseverity = Common.Logging.LogContext.Default.MinimumSeverity;

                    if (!IsSilent)
                    {
                        Common.Logging.LogContext.Default.MinimumSeverity = LogSeverity.debug;
                    }
                }
                else
                {
                    ClassTrace.SetTrace(typeof(DORLERIAWarningsTraceFlag), false);

                    ShowCleanup = false;

                    if (!IsSilent)
                    {
                        Common.Logging.LogContext.Default.MinimumSeverity = _baseseverity;
                    }
                }
            }
        }

        void SetVeryVerbose()
        {
            VeryVerbose = true;

            //
            // the very verbose users may also want tore obvious detail information.
            //
            Common.Log.DefaultFormat = LogPrinterFormat.extended;
        }

        /// <summary>
        /// relative values resolve against the process current directory; the resulting directory
        /// must exist.
        /// </summary>
        string ValdidateWorkingDirectory()
        {
            var wd = Path.GetFullPath(_givenworkingdirectory ?? Environment.CurrentDirectory);

            if (!Directory.Exists(wd))
            {
                throw new DirectoryNotFoundException("E5188-08: specified working directory does not exist.");
            }

            return wd;
        }

        /// <summary>
        /// a relative name resolves against WorkingDirectory, so reading ConfigurationFile also
        /// fixes the working directory. only an explicitly given file must exist; a missing default
        /// aonsh.config yields null.
        /// </summary>
        string ValidateConfigurationFile()
        {
            var f = _givenconfigurationfile ?? ConfigurationFileDefault;

            f = Path.Combine(WorkingDirectory, f);

            //
            // @note: configuration file is optional.
            //
            if (!File.Exists(f))
            {
                if (_givenconfigurationfile != null)
                {
                    throw new FileNotFoundException("E5188-09: specified configuration file does not exist.");
                }
                //
                // the configuration file was not present and there was not configuration file required, if the
                // file name is null, no configuratino file will be read.
                // 
                f = null;
            }

            return f;
        }

        /// <summary>
        /// a null ConfigurationFile yields an empty parameter set; any load or apply error is
        /// wrapped in an ApplicationException naming the file.
        /// </summary>
        DORLERIAShellParameters ValidateConfigurationParameters()
        {
            var csp = new DORLERIAShellParameters();

            if (ConfigurationFile != null)
            {
                Trace(Verbose, "U4810-01: loading configuration file " + ConfigurationFile.Quote() + " ...");

                try
                {
                    var document = new DRATAVEL.Configuration.ConfigurationDocument();
                    document.Load(ConfigurationFile);
                    DRATAVEL.Configuration.ConfigurationHelper.Apply(csp, document.AppSettings);
                }
                catch (Exception e)
                {
                    throw new ApplicationException("E5188-10: configuration file " + ConfigurationFile.Quote() + " loading error.", e);
                }
            }

            return csp;
        }

        void InvalidateDefaultRepository()
        {
            _defaultrepository = new Lazy<IRepositoryLocator>(ValidateDefaultRepository);
        }

        /// <summary>
        /// without a ProjectDirectory parameter this walks up from the process current directory,
        /// not WorkingDirectory, to the first directory holding binding.suction.xml. example:
        /// starting in C:\w\a\b with the file in C:\w gives C:\w. at the root Path.GetDirectoryName
        /// returns null, so no match yields null.
        /// </summary>
        string ValidateProjectDirectory()
        {
            string projectdir = ActualParameters.ProjectDirectory;

            if (projectdir == null)
            {
                projectdir = Directory.GetCurrentDirectory();

                while (!File.Exists(Path.Combine(projectdir, "binding.suction.xml")))
                {
                    projectdir = Path.GetDirectoryName(projectdir);

                    if (projectdir == null)
                    {
                        break;
                    }
                }
            }

            if (projectdir != null)
            {
                Trace(ShowValidation, "R4578-10: using project-directory " + projectdir.Quote() + ".");
            }

            return projectdir;
        }

        /// <summary>
        /// StopAfterNonOption makes the first non-option word end option parsing; that word and
        /// everything after it are returned as the command. example: "-v ls -t x" enables verbose
        /// and leaves "ls -t x" as the command, so this -t is not taken as a trace option. the
        /// number passed to AddOptionRule matches how many values each handler reads.
        /// </summary>
        VersatileCommandLineParser ValidateCommandLineParser()
        {
            var p = new VersatileCommandLineParser
            {
                //
                // with this the option parser stops parsing after a non option
                // is encountered.
                //
                StopAfterNonOption = true
            };

            p.AddOptionRule(0, "-?|--help|/?", _ =>
            {
                ShowHelpOnly = true;
            });

            // -t is applied during parsing and may be repeated, one flag each time.
            p.AddOptionRule(1, "-t|--trace", a =>
            {
                SetTraceFlag(a[0]);
            });

            p.AddOptionRule(0, "-i|--interactive", _ =>
            {
                IsInteractive = true;
            });

            p.AddOptionRule(0, "-v|--verbose", _ =>
            {
                SetVerbose();
            });

            p.AddOptionRule(0, "-vi", _ =>
            {
                SetVerbose();
                IsInteractive = true;
            });

            p.AddOptionRule(0, "-ll", _ =>
            {
                SetVeryVerbose();
            });

            p.AddOptionRule(0, "-l-", _ =>
            {
                DisableLogForwarding = true;
            });

            p.AddOptionRule(1, "-r", a =>
            {
                CommandLineParameters.RepositoryURI = a[0];
            });

            p.AddOptionRule(1, "-u", a =>
            {
                CommandLineParameters.SecurityFile = a[0];
            });

            p.AddOptionRule(1, "-a", a =>
            {
                SetApplication(a[0]);
            });

            p.AddOptionRule(0, "-am", _ =>
            {
                AutoMount = true;
            });

            p.AddOptionRule(0, "-a-", _ =>
            {
                AutoLogin = false;
            });

            p.AddOptionRule(1, "-c", e =>
            {
                ConfigurationFile = e[0];
            });

            p.AddOptionRule(0, "--dav", _ =>
            {
                EnableDAV = true;
            });

            p.AddOptionRule(0, "--mif", _ =>
            {
                EnableMIF = true;
            });

            p.AddOptionRule(0, "--fsp", _ =>
            {
                EnableFSP = true;
            });

            //
            // disable node notifications. this centralized option to suppress ALL
            // node and network notifications, is intended to reduce outbound network
            // traffic due to log or exception submits.
            //
            p.AddOptionRule(0, "-n-", _ =>
            {
                DORLERIAConfiguration.DisableNotificationsGlobally = true;
            });

            p.AddOptionRule(1, "-f", a =>
            {
                CommandFiles.Add(a[0]);
            });

            p.AddOptionRule(1, "--password", a =>
            {
                CommandLineParameters.SecurityPassword = a[0];
            });

            //
            // set external application parameter.
            //
            p.AddOptionRule(1, "-p", a =>
            {
                // -p writes any data member of the parameters by name, e.g. -p ProgramName=worker.
                SetParameterNvPair(a[0]);
            });

            //
            // present server certificate. this certificate will authenticate the server for network usage.
            // the server certificate can be provided with a pathname or via thumbprint.
            //
            p.AddOptionRule(1, "--host-cert", a =>
            {
                CommandLineParameters.ServerCertificate = a[0];
            });

            //
            // specify server type. should be specialized application.
            //
            p.AddOptionRule(1, "-s", a =>
            {
                CommandLineParameters.ServerClass = a[0];
            });

            //
            // set server port number.
            //
            p.AddOptionRule(1, "--port", a =>
            {
                CommandLineParameters.ServerPort = a[0];
            });

            //
            // set server host identifier. 
            //
            p.AddOptionRule(1, "--ip", a =>
            {
                CommandLineParameters.ServerAddress = a[0];
            });

            //
            // forward logs to specific host.
            //
            p.AddOptionRule(1, "--logto", a =>
            {
                CommandLineParameters.LogDestination = a[0];
            });

            //
            // enable standard logging to the standard log node.
            //
            p.AddOptionRule(0, "--log", _ =>
            {
                CommandLineParameters.LogDestination = DORLERIAConfiguration.DefaultLogDestinationURL;
            });

            //
            // enable the remote shell service, which may be used to run shell instructions.
            //

            p.AddOptionRule(0, "--rsh", _ =>
            {
                CommandLineParameters.EnableRemoteShell = "1";
            });

            p.AddOptionRule(0, "--promtls", _ =>
            {
                PromiscuousTls = true;
            });

            p.AddOptionRule(0, "--background", _ =>
            {
                RunInBackground = true;
            });

            p.AddOptionRule(0, "-ws-", _ =>
            {
                SetWebSocketSupport(false);
            });

            p.AddOptionRule(1, "-sp", a =>
            {
                DORLERIAConfiguration.SettingsDirectory = a[0];
            });

            return p;
        }

        string NormalizeDirectory(string argument)
        {
            return Path.GetFullPath(argument);
        }

        /// <summary>
        /// merges the command line and the configuration file into one parameter set, member by
        /// member. the first source holding a non-null value wins, so the command line overrides
        /// the file. an empty string counts as set and overrides too. example: -r on the command
        /// line plus RepositoryURI in the file yields the command line value; a member set in
        /// neither stays null. the lazy caches the result, so later changes to
        /// CommandLineParameters are not seen.
        /// </summary>
        DORLERIAShellParameters ValidateParameters()
        {
            var p = new DORLERIAShellParameters();

            //
            // the configuration parameters must be interpreted BEFORE ActualParameters instance is revoked in the code
            // below.
            //
            var l = 
                new[]
                {
                    CommandLineParameters,
                    ConfigurationParameters
                };

            foreach (var property in typeof(DORLERIAShellParameters).GetDataMembers())
            {
                object value;

                foreach (var c in l)
                {
                    if ((value = property.GetValue(c)) != null)
                    {
                        property.SetValue(p, value);

                        break;
                    }
                }
            }

            return p;
        }

        /// <summary>
        /// creates the workspace from CollectionManagerClass, or DORLERIAWorkspace when none is
        /// given. while this factory runs, _workspace.IsValueCreated is still false, so Security
        /// and ValidateSecurity do not read Workspace again; reading Workspace from inside this
        /// factory would hit the lazy's recursion check and throw InvalidOperationException.
        /// </summary>
        ICollectionManager ValidateWorkspace()
        {
            Type clt;

            //
            // use collection manager given
            //
            var cc = ActualParameters.CollectionManagerClass;

            if (cc != null)
            {
                if (PartialTypeResolver.TryResolve(cc, null, out var t))
                {
                    clt = t;
                }
                else
                {
                    throw new ApplicationException("E4350-09: collection-manager type " + cc.Quote() + " was not found.");
                }
            }
            else
            {
                //
                // by default assume that it is the DORLERIA workspace is to be used.
                //
                clt = typeof(DORLERIAWorkspace);
            }

            // the type needs a public parameterless constructor; without one Activator throws
            // MissingMethodException.
            var cm = (ICollectionManager)Activator.CreateInstance(clt, new object[]{});

            //
            // inherit protection from shell.
            //
            cm.Protection = Protection;

            //
            // if workspace is an DORLERIAWorkspace, we assign it a database connection (may be null)
            //
            if (cm is DORLERIAWorkspace aw && ConnectionString != null)
            {
                aw.DefaultConnectionString = ConnectionString;
            }

            cm.IsAutoLoginEnabled = AutoLogin;

            cm.Protection = Protection;

            cm.Certificates = Certificates;

            // Security is evaluated here before the workspace exists, so it can only hold a given
            // context or one opened from a security file.
            cm.DefaultSecurity = Security;

            var dr = DefaultRepository;

            if (dr != null)
            {
                //
                // the repository nominated as default will be stateful to the workspace instance
                // excplicitely. the default repository assigned to the workspace to be used
                // whenever the repository is not explicitely assigned.
                //
                cm.DefaultRepository = dr;
            }

            Trace(ShowValidation || Verbose, "U4350-08: using workspace [" + cm + "]:",
                new
                {
                    DefaultSecurity = cm.DefaultSecurity?.UserName,
                    DefaultRepository = cm.DefaultRepository?.Location
                }.ToDebugString());

            //
            // setup user inventory module from the beginning.
            //
            if (cm is DORLERIAWorkspace aw2 && aw2.IsInventoryAvailable)
            {
                Trace(true, "M4441-15: mounting inventory ...");

                // Wait blocks until the mount finishes; a failure arrives as AggregateException,
                // and the workspace lazy then keeps rethrowing it.
                aw2.Mount().Wait();
            }

            //
            // this is required because the security context was ensured to exist prior to the workspace.
            //
            InvalidateSecurity();

            //
            // the workspace expose status and error information via the management information facility.
            //
            AONMIF4317.RegisterSource(cm, "Workspace");

            //
            // the default workspace, which is the primary workspace that is activated
            // by default will be exposed to the outside world, to make use by applications.
            //
            if (cm is DORLERIAWorkspace w)
            {
                // every shell instance registers its DORLERIAWorkspace under the same fixed key.
                w.WorkspaceKey = "$primary";

                DORLERIAWorkspaceManager.Register(w);
            }

            return cm;
        }

        void InvalidateFileSystem()
        {
            _fs = new Lazy<IFileSystemProjector>(ValidateFileSystem);
        }

        /// <summary>
        /// a projector chosen through FS wins; otherwise a workspace projector is used, which
        /// creates the workspace. setting FS to null returns to the workspace projector.
        /// </summary>
        IFileSystemProjector ValidateFileSystem()
        {
            IFileSystemProjector fs = _selectedfs ?? new DORLERIAWorkspaceProjector(Workspace);

            Trace(ShowValidation, "M4377-13: using file-system [" + fs + "].");

            return fs;
        }

        /// <summary>
        /// the thumbprint is compared ignoring case; the store is opened read-only and closed after
        /// the search.
        /// </summary>
        X509Certificate2 TryGetCertificateByThumbprint(string thumb, StoreName sname, StoreLocation sloc)
        {
            X509Certificate2 cert = null;

            using (var cs = new X509Store(sname, sloc))
            {
                cs.Open(OpenFlags.ReadOnly);

                cert = cs.Certificates.OfType<X509Certificate2>().Where((c) => c.Thumbprint.Equals(thumb, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
            }

            return cert;
        }

        /// <summary>
        /// a certificate set through ServerCertificate wins over the parameter. a parameter
        /// containing a dot is taken as a file name relative to the working directory (an absolute
        /// path stays as is); any other value is a thumbprint, searched in the personal store of
        /// the current user, then of the local machine. example: "host.pfx" opens a file, while
        /// "hostcert" with no dot is searched as a thumbprint. a parameter that is given but not
        /// found throws; when none is given the result is null.
        /// </summary>
        X509Certificate2 ValidateServerCertificate()
        {
            X509Certificate2 cert = null;

            if (_argcert != null)
            {
                cert = _argcert;
            }
            else
            {
                var argcs = ActualParameters.ServerCertificate;

                if (argcs != null)
                {
                    if (argcs.Contains('.'))
                    {
                        argcs = Path.Combine(WorkingDirectory, argcs);

                        var password = ActualParameters.ServerCertificatePassword;

                        var parameters =
                            new CredentialParameters
                            {
                                FileName = argcs,
                                Password = PasswordFactory.FromPlainText(password ?? "")
                            };

                        cert = Protection.OpenCredential(parameters).EndCertificate;
                    }
                    else
                    {
                        cert = TryGetCertificateByThumbprint(argcs, StoreName.My, StoreLocation.CurrentUser) ??
                               TryGetCertificateByThumbprint(argcs, StoreName.My, StoreLocation.LocalMachine);
                    }

                    if (cert == null)
                    {
                        throw new FileNotFoundException("E4440-05: server certificate was not found.");
                    }
                }
            }

            if (cert != null)
            {
                // only the first 8 hex characters of the hash are traced.
                Trace(ShowValidation, "M4440-05: using server certificate " + cert.GetCertHashString().Substring(0,8) + ".");
            }

            return cert;
        }

        IPAddress ValidateServerAddress()
        {
            var addr = ActualParameters.ServerAddress;

            if (string.IsNullOrWhiteSpace(addr))
            {
                //
                // the default setting.
                //
                return IPAddress.Parse("127.0.0.1");
            }

            //
            // parse address from strig.
            //
            if (!IPAddress.TryParse(addr, out var address))
            {
                //
                // these symbolic names will be transformed into the absolute address of the server interface.
                //
                if (addr == "*" || addr == "all")
                {
                    address = IPAddress.Parse("0.0.0.0");
                }
                else
                {
                    throw new ArgumentException("E5152-06: server address malformed.");
                }
            }

            return address;
        }

        /// <summary>
        /// ServerClass must name an AONDAVWebServer type whose constructor takes the workspace and
        /// a second argument, passed as null; creating the server also creates the workspace. a
        /// missing or unparsable port keeps the server's own default: "8080" sets 8080, "80a" is
        /// ignored. any failure is logged and rethrown, and the lazy keeps rethrowing it.
        /// </summary>
        AONDAVWebServer ValidateServer()
        {
            AONDAVWebServer server;
            Type type;

            try
            {
                // ServerClass comes from -s, from -a chat, or from the configuration file.
                if (ActualParameters.ServerClass == null)
                {
                    type = typeof(AONDAVWebServer);
                }
                else
                {
                    type = PartialTypeResolver.Resolve(ActualParameters.ServerClass);
                }

                Trace(ShowValidation, "M4440-04: creating [" + type.FullName + "] ...");

                //
                // create the actual server object.
                //
                server = (AONDAVWebServer)Activator.CreateInstance(type, Workspace, null);

                //
                // configure server object ...
                //
                if (int.TryParse(ActualParameters.ServerPort, out var p))
                {
                    server.Port = p;
                }

                server.Address = ServerAddress;

                server.ServerCertificate = ServerCertificate;

                server.HostName = ActualParameters.HostName ?? "localhost";

                Trace(ShowValidation, "M4341-08: using server [" + server + "] address " + server.Address.ToString().Quote() + " on " + server.Location.Quote() + ".");
            }
            catch (Exception e)
            {
                Warning("W4377-28: server installation error: " + e.Message, e);

                throw e.PreserveStackTrace();
            }

            return server;
        }

        void SetCurrentProjector(IFileSystemProjector fs)
        {
            _selectedfs = fs;

            InvalidateFileSystem();
        }

        LocalFileSystemProjector ValidateLocalFileSystem()
        {
            return new LocalFileSystemProjector();
        }

        /// <summary>
        /// a repository set through DefaultRepository wins over -r; a blank URI yields null and the
        /// workspace keeps its own setting.
        /// </summary>
        IRepositoryLocator ValidateDefaultRepository()
        {
            IRepositoryLocator dr = null;

            if ((dr = _homerepository) == null)
            {
                var argdr = ActualParameters.RepositoryURI;

                if (!string.IsNullOrWhiteSpace(argdr))
                {
                    dr = RM.GetRepositoryLocator(argdr);

                    //
                    // display the actual repository path.
                    //
                    Trace(Verbose, "M4504-11: using default-repository " + dr.Location.Quote() + ".");
                }
                else
                {
                    dr = null;
                }
            }

            return dr;
        }

        /// <summary>
        /// "@" selects LogDestinationDefault; any other value is taken as is, and null means no
        /// forwarding.
        /// </summary>
        string ValidateLogDestination()
        {
            var dest = ActualParameters.LogDestination;

            dest = "@" == dest ? LogDestinationDefault : dest;

            return dest;
        }

        /// <summary>
        /// only an absolute URI yields a forwarder; a relative or malformed value is warned about
        /// and ignored, so a bad --logto does not stop the shell.
        /// </summary>
        ILogFollower ValidateLogForwarder()
        {
            ILogFollower forwarder;

            var dest = LogDestination;

            if (Uri.TryCreate(dest, UriKind.Absolute, out var aa))
            {
                forwarder = new HttpLogMessageForwarder(dest);
                Trace(ShowValidation, "M4377-20: using log forwarder [" + forwarder + "] at " + dest.Quote() + ".");
            }
            else if (dest != null)
            {
                Warning("W4463-09: log destination " + dest.Quote() + " invalid, ignored.");
                forwarder = null;
            }
            else
            {
                forwarder = null;
            }

            return forwarder;
        }

        /// <summary>
        /// a service set through Protection wins, then one offered by a context set through
        /// Security, else a new PfxProtectionService. the repository name callback is installed
        /// only in the last case; it is a static hook and then refers to this shell instance.
        /// </summary>
        IAONProtectionService ValidateProtectionService()
        {
            var c = _givenprotection ?? _givensecurity?.GetService<IAONProtectionService>();

            var result = c ?? new PfxProtectionService();

            if (c == null)
            {
                RepositoryNameValidator.InquireCallback = RepositoryNameValidatorCallback;
            }

            Trace(ShowValidation, "M4503-08: using protection service [" + result + "].");

            return result;
        }

        /// <summary>
        /// looks for a context that can verify repository names for keyid: first a credential held
        /// by the protection service, then the validator's key identifier entry, using its
        /// credential or opening the first certificate of its chain. the candidate is returned only
        /// if its end certificate is accepted for server authentication; otherwise the result is
        /// null.
        /// </summary>
        ISecurityContext RepositoryNameValidatorCallback(string keyid)
        {
            ISecurityContext candidate;
            ISecurityContext result = null;
            //
            // the callback is expected to return a security context that is able to VERIFY repository names for a given
            // certificate identified by the keyid.
            //
            // there are two ways, at the moment, how we can tell whether a workspace connects to repositories with reference
            // to a stored key. either, cached, private credentials can be used, or identification is challenged through a
            // remote operation.
            //
            // 1) lookup from current workspace environment
            // 2) lookup from current network environment
            //
            if ((candidate = Protection.LookupCredential(keyid) as ISecurityContext) == null)
            {
                //
                // lookup the remote network.
                //
                var entry = Protection.Validator.LookupKeyIdentifier(keyid);

                if (entry != null)
                {
                    if ((candidate = entry.Credential) == null)
                    {
                        candidate = Protection.OpenCredential(entry.Chain.First());
                    }
                }
            }

            if (candidate != null)
            {
                var cert = candidate.EndCertificate;

                if (cert != null && Protection.Validator.ShouldAccept(DORLERIACertificateUsage.ServerAuthentication, cert, null, SslPolicyErrors.None))
                {
                    result = candidate;
                }
            }

            return result;
        }

        ICertificateManager ValidateCertificateManager()
        {
            ICertificateManager cm = new DORLERIACertificateManager(Protection);

            Trace(ShowValidation, "M4504-09: using certificate-manager [" + cm + "].");

            return cm;
        }

        void InvalidateSecurity()
        {
            _security = new Lazy<ISecurityContext>(ValidateSecurity);
        }

        /// <summary>
        /// resolution order: a context set through Security, registered with the certificate
        /// manager; else the workspace default if the workspace exists; else a file named by
        /// SecurityParameters, then by the SecurityFile parameter (-u). when no source exists the
        /// result is null, which the shell accepts.
        /// </summary>
        ISecurityContext ValidateSecurity()
        {
            string sf;

            ISecurityContext security = null;

            if (_givensecurity == null)
            {
                if (_workspace.IsValueCreated)
                {
                    security = Workspace.DefaultSecurity;
                }
                else
                {
                    //
                    // it may be acceptable/reasonable not to configure any security, specially during
                    // develpoment periods, where there may not be a security infra structure
                    // available.
                    //
                    // thus the developer may run a shell instance in an unauthenticated environment.
                    // in productive, this would be an invalid design option.
                    //
                    // to allow the shell to continue still, we assume the beforementioned case of
                    // what typically can be thought of as a "demo" context.
                    //
                }
            }
            else
            {
                security = Certificates.RegisterContext(_givensecurity);
            }

            //
            // @note: load and use security files even if no workspace have been established.
            //
            if (security == null)
            {
                sf = SecurityParameters?.FileName;

                sf = sf ?? ActualParameters.SecurityFile;

                if (sf != null)
                {
                    // the extension is compared lower-cased, so "ID.PFX" is accepted; any other
                    // extension, or none, throws NotSupportedException.
                    var ext = Path.GetExtension(sf).ToLower();

                    //
                    // the security file was an actually existing and specified file.
                    //
                    if (ext == ".pfx")
                    {
                        security = SecurityPfxOpen(sf);
                    }
                    else
                    {
                        throw new NotSupportedException("E4297-18: security file " + sf.Quote() + " was not supported.");
                    }
                }
            }

            if (security != null)
            {
                Trace(ShowValidation, "M4297-19: using security " + security.UserName.Quote() + " [" + security + "].");
            }
            else
            {
                Trace(ShowValidation, "M4297-79: credential was not configured.");
            }

            return security;
        }

        string ValidationContainerLocation()
        {
            // a value set through ContainerLocation wins over the parameter; both may be null.
            var value = _givencontainerlocation ?? ActualParameters.ContainerLocation;

            Trace(ShowValidation, "M4514-15: using container location " + value.Quote() + ".");

            return value;
        }

        /// <summary>
        /// the order is kept: configuration sets the global directories and TLS callbacks before
        /// the trust file is loaded and the library and network checks run. the result is always
        /// true, and failures surface as exceptions.
        /// </summary>
        bool ValidateInstallation()
        {
            InstallationConfigure();

            InstallTrust();

            InstallationCheck();

            return true;
        }

        private WinFSPServiceManager ValidateFspServiceManager()
        {
            return new WinFSPServiceManager(Workspace);
        }

        LibraryStatus ValidateLIBDBStatus()
        {
            LibraryStatus defaultlibstatus;

            // Result blocks until detection completes; a failure arrives as AggregateException,
            // yields null, and the installation check reports it.
            if (!DisableLibraryDetection)
            {
                try
                {
                    //@: check and report library version.
                    defaultlibstatus = LibraryInstaller.Status.Result;
                }
                catch (Exception e)
                {
                    Warning("W4810-05: database library LIBDB.DLL unavailable:", e);
                    defaultlibstatus = null;
                }
            }
            else
            {
                Warning(true, "R5120-22: database library detection skipped.");

                //
                // empty value for the database library status detail, since detection is disabled.
                //
                defaultlibstatus = new LibraryStatus
                {
                    FileName = "R5120-22:library-detection-skipped.",
                    InstallationDirectory = "R5120-22:library-detection-skipped."
                };
            }

            return defaultlibstatus;
        }

        string ValidateProgramName()
        {
            var pn = ActualParameters.ProgramName;

            // the default name is "AONSH-" plus the process id, e.g. AONSH-4312; it is also used
            // for MIF and as the log application name.
            pn = string.IsNullOrWhiteSpace(pn) ? ("AONSH-" + Process.GetCurrentProcess().Id.ToString()) : pn;

            return pn;
        }

        /// <summary>
        /// the container location is applied only while the configuration has not yet evaluated its
        /// container directory; otherwise the old one stays and a warning is logged. ParseBoolean
        /// throws for values such as "yes", which fails the whole installation.
        /// </summary>
        void InstallationConfigure()
        {
            DORLERIAConfiguration.DefaultResourceAssembly = GetType().Assembly;

            var containerlocation = ContainerLocation;

            if (containerlocation != null)
            {
                if (!DORLERIAConfiguration.WasContainerDirectoryEvaluated)
                {
                    Trace(Verbose, "U4336-29: install container location " + containerlocation.Quote() + " ...");

                    DORLERIAConfiguration.ContainerLocation = containerlocation;
                }
                else
                {
                    Warning("W4997-12: container directory was already set to " + DORLERIAConfiguration.ContainerLocation + ".");
                }
            }

            var projectdir = ProjectDirectory;

            if (projectdir != null)
            {
                DORLERIAConfiguration.ProjectDirectory = projectdir;
            }

            var argcs = ActualParameters.SecurityDirectory;

            if (argcs != null)
            {
                DORLERIAConfiguration.SecurityDirectory = argcs;
            }

            var localcachedir = ActualParameters.LocalCacheDirectory;

            if (localcachedir != null)
            {
                RepositoryManager.DefaultLocalCacheDirectory = localcachedir;
            }

            var settingdir = ActualParameters.SettingsDirectory;

            if (settingdir != null)
            {
                DORLERIAConfiguration.SettingsDirectory = settingdir;
            }

            LibraryInstaller.EnableLibraryBuild = ParseBoolean(ActualParameters.EnableLibraryBuild);

            ///
            /// network support.
            ///
            ServicePointManager.MaxServicePointIdleTime = 10000;

            // both callbacks are process-wide statics, so the last shell instance to install them
            // decides for the whole process.
            ServicePointManager.ServerCertificateValidationCallback = CertificateCheckOverride;

            WebSocketPool.Instance.CertificateValidator = CertificateCheckOverride;

            DbProviderDetector.DetectDrivers();

            CubeRepositoryFinder.RegisterManifestProvider(new CubeRepositoryCatalogResolver());
        }

        void InstallTrust()
        {
            //
            // explicit trust: the shell loads an explicitely provided trust file. it usually
            // resides with the working directory of the shell and can be provided as backup.
            // the user network also may publish the file automatically.
            //
            var tf = Path.Combine(WorkingDirectory, "dorleria-trust.xml");
            // a missing trust file is accepted; one that fails to load only warns.
            if (File.Exists(tf))
            {
                try
                {
                    new DORLERIATrustLoader().WithProtection(Protection).LoadTrustFile(tf);

                    Trace(Verbose, "M5258-26: trust file " + tf.Quote() + " was applied.");
                }
                catch (Exception e)
                {
                    Warning(true, "M5258-25: trust file " + tf.Quote() + " was not loaded:", e);
                }
            }
        }

        void InstallationCheck()
        {
            InstallationCheckLIBDB();

            InstallationObjectFactory();

            InstallCubeNetworkSecurity();
        }

        void InstallationObjectFactory()
        {
            ObjectFactorySetup.LoadAssemblies();

            ObjectFactorySetup.Install();
        }

        void InstallCubeNetworkSecurity()
        {
            //
            // applications are typically client-nodes. in this packing unit they
            // need to have a suitable security provider configured, that is neraly
            // based on X.509 certificates. private certificates are not useful
            // service identities, since logical routing of client applications
            // is not possible because of untractable source original.
            //
            CubeContingentManager.Instance.ClientNetworkName = "AONSH";

            // a missing security provider only warns and the shell continues.
            var p = ObjectFactory.TryGetInstanceType(typeof(ISecurityProvider));

            if (p != null)
            {
                Trace(ShowValidation, "M5072-20: CUBE network security using [" + p.Name + "].");
            }
            else
            {
                Warning("W5073-18: CUBE network security provider is NOT available.");
            }

            //
            // overrides the default address validation for X.509 certificates with a customized one that
            // validates the certificate for server authentication usage.
            //
            NetworkAddressManager.AddressValidationHandler += AddressValidationHandler;
        }

        /// <summary>
        /// accepts or rejects an address by its X.509 certificate for server authentication; with
        /// no certificate it only warns and makes no decision.
        /// </summary>
        void AddressValidationHandler(object sender, AddressValidationEventArgs args)
        {
            var cert = args.PublicKey.KeyCertificate;

            if (cert != null)
            {
                if (Protection.Validator.ShouldAccept(DORLERIACertificateUsage.ServerAuthentication, cert, null, SslPolicyErrors.None))
                {
                    args.Accept();
                }
                else
                {
                    args.Reject();
                }
            }
            else
            {
                Warning(true, "W5259-11: network credential validation ignored non X.509 credential ");
            }
        }

        void InstallationCheckLIBDB()
        {
            try
            {
                // every failure here, including a missing library, ends in a warning, so
                // installation continues without the database library. with detection disabled the
                // status is a placeholder rather than null, so the open check still runs; a
                // successful open is closed again at once.
                if (LIBDBStatus == null)
                {
                    throw new NotSupportedException("W4997-09: database library is not installed.");
                }

                Trace(ShowValidation, "M4997-09: database library version " + LIBDBStatus.Version + " found, checking ...", LIBDBStatus.ToDebugString());

                var rc = VirtualMachine.VdbOpen(out var vm);

                if (rc == 0)
                {
                    //
                    // explicit close of the virtual machine.
                    //
                    VirtualMachine.VdbClose(vm);

                    Trace(Verbose, "M4997-09: database library check successful.");
                }
                else
                {
                    throw new NotSupportedException("R5148-05: database library check failed (" + rc + ").");
                }
            }
            catch (Exception e)
            {
                e = e.PruneToSignificant();

                Warning("W4997-10: database library unavailable: " + e.Message, e);
            }
        }

        string ReadConfigurationParameter(string name)
        {
            var v = ConfigurationManager.AppSettings[name];

            v = string.IsNullOrWhiteSpace(v) ? null : v.Trim();

            return v;
        }

        /// <summary>
        /// only "chat" is known: it selects the chat server class and enables DAV, and an -s given
        /// later still overrides ServerClass. other names are kept with a warning, but
        /// HasApplication stays false, so Run does not wait as a service for them.
        /// </summary>
        void SetApplication(string argument)
        {
            CommandLineParameters.Application = argument;

            //
            // known applications are predefined.
            //
            if (argument == "chat")
            {
                HasApplication = true;

                CommandLineParameters.ServerClass = "Applications.Chat.ChatServer";

                EnableDAV = true;
            }
            else
            {
                Warning("E4648-07: using possibly unsupported application " + argument.Quote() + ".");
            }
        }

        /// <summary>
        /// splits at the first '=' or ':' only, so "ProgramName=a:b" keeps "a:b" as the value.
        /// without a separator the member is set to null, which lets the configuration file value
        /// apply again. an unknown member name throws ArgumentException.
        /// </summary>
        void SetParameterNvPair(string argument)
        {
            var e = argument.Split(new[] { '=', ':' }, 2);

            var property = e[0];
            var value = 1 < e.Length ? e[1] : null;

            //
            // shell parameters should be revoked in the clp object, since it holds all argument given options explicitely.
            //
            var field = CommandLineParameters.GetType().GetDataMember(property);

            if (field != null)
            {
                field.SetValue(CommandLineParameters, value);
            }
            else
            {
                throw new ArgumentException("E4811-17: configuration property " + property.Quote() + " was not supported.");
            }
        }

        void SetWebSocketSupport(bool usewebsocket)
        {
            DORLERIA.Drivers.CUBE.Abstract.CubeDriverBase.UseWebSocketDefault = usewebsocket;

            if (!DORLERIA.Drivers.CUBE.Abstract.CubeDriverBase.UseWebSocketDefault)
            {
                Warning(true, "W5137-04: CUBE web-sockets disabled.");
            }
        }

        /// <summary>
        /// only values that were created are disposed, so disposing never creates the server or
        /// workspace. the web-socket pool is a shared instance, and every shell that is disposed
        /// disposes it.
        /// </summary>
        public void Dispose()
        {
            Trace(ShowCleanup, "M4377-19: disposing ...");

            //
            // the web sockets must be closed BEFORE the server and the workspace become disposed.
            //
            Trace(ShowCleanup, "M4804-05: disposing web-sockets ...");
            WebSocketPool.Instance.Dispose();

            if (_server.IsValueCreated)
            {
                Trace(ShowCleanup, "M4377-19: disposing server ...");

                _server.Value.Dispose();
            }

            if (_workspace.IsValueCreated)
            {
                Trace(ShowCleanup, "M4377-19: disposing workspace ...");

                _workspace.Value.Dispose();
            }

            if (_logforwarder.IsValueCreated)
            {
                if (_logforwarder.Value is IDisposable forwarderDisposable)
                {
                    Trace(ShowCleanup, "M4377-19: disposing log forwarder ...");

                    forwarderDisposable.Dispose();
                }
            }

            if (_protection.IsValueCreated)
            {
                // a service set through the Protection setter is left to its owner; one created
                // here or taken from a given security context is disposed.
                if (_protection.Value is IDisposable p && _protection.Value != _givenprotection)
                {
                    p.Dispose();
                }
            }

            _rshserver?.Dispose();

            Trace(ShowCleanup, "M4377-19: dispose completed.");
        }

        public void Install()
        {
            if (!IsInstalled)
            {
                throw new ApplicationException("E4584-03: DORLERIA shell installation failed.");
            }
        }

        public int Run(params string[] args)
        {
            var rc = 0;

            //
            // program header.
            //
            var programAssemblyName = GetType().Assembly.GetName();
            Print("DORLERIA Shell Program, " +
                  $"v{programAssemblyName.Version} " +
                  $"({programAssemblyName.Name}, " +
                  $"{(Environment.Is64BitProcess ? "64" : "32")}, " +
                  $"{RuntimeInformation.FrameworkDescription})\n");

            //
            // parse arguments and fill parameters from it.
            //
            var argrest = CommandLineParser.Parse(args).ToArray();

            //
            // realize parameters merged from all sources for lazy access.
            //
            var parameters = ActualParameters;

            //
            // assign protocol and trace flags.
            //
            var traceflags = parameters.TraceFlags;

            if (traceflags != null)
            {
                // the flag list may be separated by blanks, tabs, commas or semicolons: "certs,
                // net;mif" yields certs, net and mif. these come from the merged parameters and
                // are applied after the -t options, which ran during parsing.
                foreach (var t in traceflags.Split(new []{' ', '\t', ',', ';'},StringSplitOptions.RemoveEmptyEntries).Select((s)=>s.Trim()))
                {
                    //
                    // trace flags names may be resolved to the declaring class and updated now.
                    //
                    SetTraceFlag(t);
                }
            }

            //
            // install the shell library.
            //
            Install();

            if (!DisableLogForwarding)
            {
                // forwarding needs a destination that parsed as an absolute URI; otherwise
                // LogForwarder is null and no follower is added. the application name is taken
                // only if none was set before.
                if (LogForwarder != null)
                {
                    //
                    // appender for the log forwarder; the collector takes the messages of the application named.
                    //
                    Common.Logging.LogContext.Default.Application ??= ProgramName;
                    Common.Logging.LogContext.Default.AddFollower(LogForwarder);

                    Print($"M4298-03: DORLERIA shell log-forwarding to {LogDestination.Quote()} enabled.");
                }
            }

            Trace(Verbose, "M4273-04: actual parameters:", ActualParameters.ToDebugString());

            // help only prints the syntax and returns 0 without creating the workspace. with no
            // command, no -f file, no application and no -i the result code is 1; otherwise it is
            // 0, and failures are thrown rather than mapped to a code.
            if (ShowHelpOnly)
            {
                Syntax("cmd");
            }
            else if (!IsInteractive && !argrest.Any() && !CommandFiles.Any() && ActualParameters.Application == null)
            {
                Print("M4933-01: arguments missing, use -? or help for more information or -i for interactive console.");

                rc = 1;
            }
            else
            {
                var projectdir = ActualParameters.ProjectDirectory;

                if (projectdir != null)
                {
                    // the project directory is applied only if the configuration has none yet.
                    // InstallationConfigure may already have set it from ProjectDirectory, and
                    // then nothing changes here.
                    if (DORLERIAConfiguration.ProjectDirectory == null)
                    {
                        DORLERIAConfiguration.ProjectDirectory = projectdir;

                        Trace(Verbose, "R4577-10: using project directory " + projectdir.Quote() + ".");
                    }
                }

                //
                // this statement causes the workspace to initialize.
                //
                var workspace = Workspace;

                if (workspace is DORLERIAWorkspace aw)
                {
                    if (AutoMount)
                    {
                        Trace(Verbose, "M4377-12: mounting inventory ...");

                        aw.Mount().Wait();
                    }
                }

                //
                // THIS IS A MUST, since the management facility is used by default. whenever such a facility is not
                // used - but that depends on the optimization of the product, the MIF output can be omitted completely,
                // so it has to be turned on to supply MIF output.
                //
                if (EnableMIF)
                {
                    Trace(true, "M4333-05: enable MIF integration ...");

                    AONMIF4317.ProgramName = ProgramName;

                    AONMIF4317.Start();
                }

                if (EnableDAV)
                {
                    InitializeDAV();
                }

                if (ParseBoolean(parameters.EnableRemoteShell))
                {
                    InitializeRemoteShell();
                }

                if (EnableFSP)
                {
                    InitializeWinFsp();
                }

                // the order is fixed: command files first, in the order given, then the remaining
                // arguments as one command, then the interactive loop or the service wait. -i
                // takes precedence over waiting as an application service.
                foreach (var f in CommandFiles)
                {
                    ExecuteLocalFile(f);
                }

                if (argrest.Length > 0)
                {
                    // remaining arguments are joined with single blanks and those containing a
                    // blank are quoted, so they survive reparsing: {"copy", "a b", "c"} becomes
                    // copy "a b" c.
                    var cmdl = argrest.Select(QuoteIfNeeded).ToSeparatorList(" ");

                    Execute(cmdl);
                }

                if (IsInteractive)
                {
                    RunInteractive();
                }
                else if (HasApplication && !RunInBackground)
                {
                    RunService();
                }
            }

            return rc;
        }

        /// <summary>
        /// splits on single blanks with no quote handling: "-c my file.config" gives three words,
        /// and two adjacent blanks give an empty word.
        /// </summary>
        public int RunCmdl(string commandline)
        {
            var args = commandline.Split(' ');

            return Run(args);
        }

        /// <summary>
        /// blocks on the task, so an exception arrives wrapped in AggregateException.
        /// </summary>
        public void Execute(string commandtext)
        {
            ExecuteAsync(new ShellCommandParameters
            {
                CommandText = commandtext
            }).Wait();
        }

        public Task ExecuteAsync(string commandtext)
        {
            return ExecuteAsync(new ShellCommandParameters
            {
                CommandText = commandtext
            });
        }

        /// <summary>
        /// Install runs inside the try, so an installation failure is reported like a command
        /// error. with NoThrow or WantOutput the exception is stored in Error instead of being
        /// thrown, and only WantOutput also appends its summary to Content. Content is null unless
        /// WantOutput is set.
        /// </summary>
        public async Task<ShellCommandResult> ExecuteAsync(ShellCommandParameters parameters)
        {
            var output = new StringBuilder();
            var commandtext = parameters.CommandText;
            var result = new ShellCommandResult();

            IInstruction i;

            try
            {
                i = CommandParser.Parse(commandtext);

                if (Verbose)
                {
                    Log.Create(LogSeverity.network).WithHeader("-- " + commandtext + " --> [" + i + "] ...").Submit();
                }

                //
                // @devnote: the installation of the shell may by a dependent on the started instruction. in other words, the
                //           start of an instruction. this might imply also that installation failure is also an instruction
                //           error. thus, the installation call needs to be incuded in the guarded statement.
                //

                //
                // install command instruction library if not done so explicitely.
                //
                Install();

                using (var ic = new InstructionContext(this))
                {
                    //
                    // should the output be discarded - as may be the case in interactive modus - we should not
                    // use a result-buffer.
                    //
                    if (parameters.WantOutput)
                    {
                        ic.ResultBuffer = output;
                    }

                    await i.ExecuteAsync(ic);

                    result.SessionTerminated = ic.WasTerminated;
                }
            }
            catch (Exception e)
            {
                if (parameters.NoThrow || parameters.WantOutput)
                {
                    result.Error = e;

                    if (parameters.WantOutput)
                    {
                        output.Append(e.ToSummaryString());
                    }
                }
                else
                {
                    throw;
                }
            }

            result.Content = parameters.WantOutput ? output.ToString() : null;

            return result;
        }

        public IInstructionContextHolder CreateInstructionContext()
        {
            return new InstructionContext(this);
        }

        /// <summary>
        /// a plain substring test on DebugOption: a value of "app-debug-ui" also enables
        /// "app-debug". a null DebugOption gives false.
        /// </summary>
        public bool IsFeatureEnabled(string feature)
        {
            //
            // application feature switches are delegated over shell parameters. there are two dimensions of setting or
            // parameter considering application features.
            //
            // - debug option, which direct application related diagnostics perspective switches.
            // - config option, which cinfigures applications
            //
            return ActualParameters.DebugOption?.Contains(feature) ?? false;
        }

        /// <summary>
        /// the install commands are computed before the server starts and are run only after the
        /// workspace has received ApplicationHostURI. a start failure is wrapped together with the
        /// server and its location.
        /// </summary>
        public void InitializeDAV()
        {
            var cl = new List<string>();

            var app = ActualParameters.Application;

            //
            // select application specific configuration commands.
            //
            if (app != null)
            {
                var debugui = IsFeatureEnabled("app-debug");

                if (debugui)
                {
                    Warning("U4810-02: DORLERIA user-interface application debugging enabled.");
                }

                var setup = new DORLERIAApplicationSetup(debugui);

                cl = setup.GetInstallCommands(app).ToList();
            }

            //
            // start server component.
            //
            // -> DAV
            //
            // during server setup the shell expects the application to setup
            // via application commands.
            //
            try
            {
                Server.Start();
            }
            catch (Exception e)
            {
                throw new ApplicationException("E5152-08: server [" + Server + "] on " + Server.Location + " could not be started.", e);
            }

            Trace(Verbose, "M4377-36: server [" + Server + "] listenting on " + Server.Location + ".");

            //
            // inform workspace about web server endpoint uri.
            //
            if (Workspace is IWorkspace ws)
            {
                ws.ApplicationHostURI = Server.Location;
            }

            //
            // update admin application ...
            //
            foreach (var c in cl)
            {
                Trace(Verbose, "M5113-06: execute application startup command: " + c);

                Execute(c);
            }
        }

        void InitializeWinFsp()
        {
            FspManager.Start();
        }

        /// <summary>
        /// loops until a command reports the session terminated or input ends; a failing command is
        /// logged and the loop continues.
        /// </summary>
        public void RunInteractive()
        {
            var quit = false;

            while(!quit)
            {
                Console.Write("> ");

                var input = Console.ReadLine();

                if (input == null)
                {
                    //
                    // https://technet.microsoft.com/en-us/library/cc938231.aspx
                    //
                    // c:\>watson < input.txt > result.txt
                    //
                    // or
                    //
                    // c:\>watson < con > result.txt
                    //
                    break;
                }

                var parameters = new ShellCommandParameters
                {
                    CommandText = input
                };

                try
                {
                    var result = ExecuteAsync(parameters).Result;

                    quit = result.SessionTerminated;
                }
                catch (Exception erun)
                {
                    erun = erun.PruneToSignificant();

                    Error(erun.ToSummaryString(),erun);
                }
            }
        }

        /// <summary>
        /// in an interactive session CTRL-C sets StopSignal instead of ending the process;
        /// otherwise the wait lasts until other code sets StopSignal.
        /// </summary>
        void RunService()
        {
            if (Environment.UserInteractive)
            {
                Print("M4933-02: program running, press CTRL-C to terminate.");

                Console.CancelKeyPress += (object sender, ConsoleCancelEventArgs args) =>
                {
                    //
                    // don't terminate immediately. we have to release the thread
                    // that is currently waiting to return to main.
                    //
                    args.Cancel = true;

                    //
                    // this causes the thread to become signalled and the handle
                    // tests of the executing threads to become "true" - thus the
                    // threads starts to terminate.
                    //
                    StopSignal.Set();
                };
            }

            StopSignal.WaitOne();
        }

        /// <summary>
        /// the path resolves against the process current directory. blank lines and lines starting
        /// with '#' in the first column are skipped, so "  # x" is executed. a failing line stops
        /// the rest of the file and the rest of Run.
        /// </summary>
        void ExecuteLocalFile(string filename)
        {
            filename = Path.GetFullPath(filename);

            Trace(Verbose, "M4336-28: execute command file " + filename.Quote() + " ...");

            using (var stream = new StreamReader(filename, Encoding.UTF8))
            {
                String s;

                while ((s = stream.ReadLine()) != null)
                {
                    if (!string.IsNullOrWhiteSpace(s) && !s.StartsWith("#"))
                    {
                        Execute(s);
                    }
                }
            }
        }

        void Syntax(string topic = null)
        {
            Print(HelpInstruction.LoadHelpText(topic));
        }

        /// <summary>
        /// an existing workspace is updated at once; a null argument falls back to the
        /// RepositoryURI parameter.
        /// </summary>
        void SetDefaultRepository(IRepositoryLocator argument)
        {
            _homerepository = argument;

            InvalidateDefaultRepository();

            //
            // if the workspace was already established, it will be re-stateful with the new setting.
            //
            if (_workspace.IsValueCreated)
            {
                _workspace.Value.DefaultRepository = DefaultRepository;
            }
        }

        void SetSecurity(ShellSecurityParameters value)
        {
            _secpar = value;

            InvalidateSecurity();
        }

        /// <summary>
        /// when null is set, the workspace default is cleared before invalidation, or
        /// ValidateSecurity would fall back to the old workspace context. the value returned is the
        /// context evaluated after the change.
        /// </summary>
        ISecurityContext SetSecurity(ISecurityContext security)
        {
            _givensecurity = security;

            if (security == null && _workspace.IsValueCreated)
            {
                _workspace.Value.DefaultSecurity = null;
            }

            InvalidateSecurity();

            // reading Security here evaluates the new lazy at once, so a given context is
            // registered with the certificate manager immediately.
            var prevsecurity = Security;

            if (security != null && _workspace.IsValueCreated)
            {
                _workspace.Value.DefaultSecurity = Security;
            }

            return prevsecurity;
        }

        /// <summary>
        /// requires Protection to be a PfxProtectionService; any other service makes the cast throw
        /// InvalidCastException. the service is registered under "password" on every call.
        /// </summary>
        ISecurityContext SecurityPfxOpen(string filename)
        {
            ISecurityContext sec = null;

            var pfx = (PfxProtectionService)Protection;

            ProtectionManager.Instance.RegisterService("password", pfx);

            string password = ActualParameters.SecurityPassword;

            bool retry;

            do
            {
                retry = false;

                try
                {
                    object prompt = password;

                    sec = pfx.Load(filename, prompt);
                }
                catch (CryptographicException x)
                {
                    Log.CreateWarning().WithHeader($"W4297-20: password container open failed ({x.HResult:X8}): " + x.Message).WithExceptionData(x).Submit();

                    //
                    // the shell will only prompt for a password in case an interactive terminal control loop is enabled
                    // and no password was given.
                    //
                    if (x.HResult == unchecked((int)0x80070056) && IsInteractive && ActualParameters.SecurityPassword == null)
                    {
                        Console.Write("password: ");

                        password = Console.ReadLine();

                        retry = true;
                    }
                    else
                    {
                        throw x.PreserveStackTrace();
                    }
                }
            } while (retry);

            return sec;
        }

        void SetServerCertificate(X509Certificate2 value)
        {
            // the server certificate can be assigned only before its first read; after that the
            // cached value would ignore a new one, so the setter throws.
            if (_scert.IsValueCreated)
            {
                throw new InvalidOperationException("E4476-16: server certificate was already assigned.");
            }

            _argcert = value;
        }

        /// <summary>
        /// this callback is installed as the ServicePointManager callback and for the web-socket
        /// pool, so it decides TLS acceptance for every connection made through those, not only the
        /// ones this shell opens.
        /// </summary>
        bool CertificateCheckOverride(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors policyerrors)
        {
            bool result;

            if (PromiscuousTls)
            {
                bool firstEntry;

                // several connections may call this at once, so the set of seen hashes is guarded
                // by a lock. only the first sighting of a certificate hash is logged, and only
                // when Verbose.
                lock (_certspassed)
                {
                    firstEntry = _certspassed.Add(certificate.GetCertHashString());
                }

                if (firstEntry)
                {
                    Warning(Verbose, "W4741-04: DORLERIA application TLS certificate " + certificate.Subject.Quote() + " accepted due promiscuous mode:", 
                        new
                        {
                            policyerrors,
                            certHashString = certificate.GetCertHashString(),
                            chain = chain.ToDebugString()
                        }.ToDebugString(),
                        chain.ToDebugString());
                }

                result = true;
            }
            else
            {
                // with promiscuous TLS off, policy errors are only logged here (when VeryVerbose);
                // the decision is left to the validator, which receives the errors.
                if (policyerrors != SslPolicyErrors.None)
                {
                    if (VeryVerbose)
                    {
                        Log.Create(LogSeverity.network).
                            WithHeader($"R5029-13: DORLERIA certificate check callback, faulty chain ({policyerrors}):").
                            WithData(
                                certificate?.Subject,
                                chain.ToDebugString())
                            .Submit();
                    }
                }

                result = CertificateValidator.ShouldAccept(DORLERIACertificateUsage.ServerAuthentication, (X509Certificate2)certificate, chain, policyerrors);
            }

            return result;
        }
        /// <summary>
        /// the factory returns one service instance for every connection, so all remote sessions
        /// share this shell and its workspace.
        /// </summary>
        public void InitializeRemoteShell()
        {
            //
            // the service is going to serve connection requests issued from a 3rd party program, which employs a potentially
            // malicious identity with the reuqests.
            //
            // it may also be unable to parse or deserialize input due to version or data completeness of conformance reasons.
            //
            // the remote shell server componnent will handle all these cases with transport layer error handling intermediation.
            //
            var service = new DORLERIARemoteShellService(this);

            _rshserver = new RemoteShellServer();

            _rshserver.ServiceFactory = _ => service;

            _rshserver.Start();
        }

        string QuoteIfNeeded(string argument)
        {
            if (argument.Contains(' '))
            {
                argument = argument.Quote();
            }

            return argument;
        }

        void SetContainerLocation(string value)
        {
            // the container location can be changed only until it is first read.
            if (_containerlocation.IsValueCreated)
            {
                throw new InvalidOperationException("E4514-14: container location already used.");
            }

            _givencontainerlocation = value;
        }

        /// <summary>
        /// null gives false; after trimming, "1" and "0", or "true" and "false" in any case, are
        /// accepted; anything else, such as "yes" or an empty string, throws FormatException.
        /// </summary>
        static public bool ParseBoolean(string value)
        {
            if (value == null)
            {
                return false;
            }
            else
            {
                value = value.Trim();

                if (value.Equals("1", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                else if (value.Equals("0", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                else
                {
                    if (bool.TryParse(value, out var flag))
                    {
                        return flag;
                    }
                }

                throw new FormatException("E5151-04: boolean argument " + value.Quote() + " was not accepted.");
            }
        }

        void SetConfigurationFile(string value)
        {
            if (_configurationfile.IsValueCreated)
            {
                throw new InvalidOperationException("E5188-06: configuration file was already evaluated and cannot be set.");
            }

            _givenconfigurationfile = value;
        }

        void SetWorkingDirectory(string value)
        {
            if (_workingdirectory.IsValueCreated)
            {
                throw new InvalidOperationException("E5188-07: working directory was already evaluated.");
            }

            _givenworkingdirectory = value;
        }
    }
}
