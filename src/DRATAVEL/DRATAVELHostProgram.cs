/*
 * Hosts the CUBE repository both as an interactive command-line tool and as a background service.
 * Main sends arguments containing --raas to ServiceMain and all others to ShellMain. ShellMain
 * creates one program object and calls Run, while ServiceMain either hands control to
 * CUBERepositoryService on Windows or falls back to ShellMain flagged as a service. Run parses the
 * command line and any command files into CommandLineParameters, then executes the requested
 * actions in order. Settings, certificates, directories and both servers come from Lazy fields
 * whose Validate* factories run on first read, so the order in which properties are first touched
 * decides when files are read, directories created and servers built.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.ServiceProcess;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using DORLERIA.Security;
using DORLERIA.Security.Data;
using Communication.Diagnostics;
using BRIVOTEC.MIF;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Security.Implementation;
using DRATAVEL.Configuration;
using DRATAVEL.Diagnostics;
using DRATAVEL.MIF;
using DRATAVEL.Network;
using DRATAVEL.Publisher;
using DRATAVEL.Security;
using DRATAVEL.Setup;
using DRATAVEL.Shell;
using Common;
using Common.Collections;
using Common.Data;
using Common.Logging;
using Common.Stateful;
using global::Security;
using global::Security.Context;
using MIF;
using Platform.Services;
using Platform.Services.Diagnostics;
using SQL2DB;

namespace DRATAVEL
{
    /// <summary>
    /// Represents the main CUBE repository host program.
    ///
    /// The 'cuho' program provides the CUBE repository host, serving HTTPS (TCP port 4712 by default) and
    /// optionally a CUBE.NET server connected to zero or more relay endpoints.
    /// </summary>
    /// <remarks>
    /// Behaves as a service host (operating in the background until stopped) and as an interactive shell program
    /// for setup and service management tasks.
    /// </remarks>
    class DRATAVELHostProgram : StatefulObject
    {
        /// <summary>
        /// Destination set by the --log option; --logto sets LogDestination to a caller-supplied
        /// value instead.
        /// </summary>
        protected const string LogDestinationDefault = "https://logs.example:42102/";
        protected const string ProductName = "CUBE Repository Host Program";

        /// <summary>
        /// Fallback name used when neither the configuration nor -p sets ServiceName; it also names
        /// the log file and is the service name ServiceMain uses when no --service pair is given.
        /// </summary>
        public const string ServiceNameDefault = "cuho";


        /// <summary>
        /// Each Lazy below is bound in the constructor to a Validate* factory that runs once, on
        /// the first read of the matching property; with the default Lazy mode, a factory that
        /// throws makes later reads throw the same exception again.
        /// </summary>
        readonly Lazy<VersatileCommandLineParser> _argumentparser;
        readonly Lazy<CUBEConfigurationParameters> _effectiveparameters;
        readonly Lazy<CUBEConfigurationParameters> _configurationparameters;
        readonly Lazy<PfxProtectionService> _protectionservice;
        readonly Lazy<X509Certificate2> _servercertificate;
        readonly Lazy<CUBE5122Server> _cubenetserver;
        readonly Lazy<DRATAVELWebServer> _serverhttp;
        readonly Lazy<ILogFollower> _logforwarder;
        readonly Lazy<string> _connectionstring;
        readonly Lazy<HostProtocol> _protocols;
        readonly Lazy<ILogFollower> _logwriter;
        readonly Lazy<string> _backupfilename;
        readonly Lazy<string> _datadirectory;
        /// <summary>
        /// Filled by -f during parsing and drained by ParseCommandLine after the first pass, so
        /// command files are parsed only after all direct arguments.
        /// </summary>
        readonly Queue<string> _commandfiles;
        readonly Lazy<string> _servicename;
        readonly Lazy<string> _catalogname;
        readonly Lazy<string> _datasource;
        readonly Lazy<ActionDescriptor[]> _actions;
        /// <summary>
        /// Raw action words taken from non-option arguments; ValidateActions maps them to delegates
        /// and adds a default when the list is empty.
        /// </summary>
        readonly List<string> _givenactions;
        readonly Lazy<string> _workingdirectory;
        /// <summary>
        /// Raw -d argument, only stored here; ValidateWorkingDirectory resolves and checks it on
        /// the first WorkingDirectory read, so -d only takes effect if parsing happens before
        /// anything reads WorkingDirectory.
        /// </summary>
        string _givenworkdir;


        /*
         * program properties (resolved lazily):
        */

        protected ActionDescriptor[] Actions => _actions.Value;

        /// <summary>
        /// Reading this resolves ServiceName, which in turn resolves EffectiveParameters and
        /// therefore loads the configuration file.
        /// </summary>
        public string ApplicationName => ServiceName;

        /// <summary>
        /// Gets the command line argument parser for this program.
        /// </summary>
        /// <remarks>
        /// The argument parser is constructed lazily and enables default rules like argument handling for general
        /// options like --log. These rules set particular input parameters, controlling the program's behavior in
        /// multiple ways. Some options enable diagnostic behaviors, others allow command line overrides for option
        /// settings given in configuration files or build in default setting.
        /// </remarks>
        protected VersatileCommandLineParser ArgumentParser => _argumentparser.Value;

        public string BackupFileName => _backupfilename.Value;

        public string CatalogName => _catalogname.Value;


        /// <summary>
        /// Written directly by the option rules and by -p during parsing; any member left non-null
        /// here overrides the configuration file in ValidateEffectiveParameters.
        /// </summary>
        protected CUBEConfigurationParameters CommandLineParameters { get; }

        /// <summary>
        /// Gets the given file name of a custom configuration file.
        /// </summary>
        public string ConfigurationFileName { get; set; }

        /// <summary>
        /// Gets the parameters given in the configuration file
        /// </summary>
        protected CUBEConfigurationParameters ConfigurationParameters => _configurationparameters.Value;

        /// <summary>
        /// Gets the connection string useful for setup and database administration.
        /// </summary>
        protected string ConnectionString => _connectionstring.Value;

        /// <summary>
        /// Gets the working directory normally used to store data and configuration files files.
        /// </summary>
        public string DataDirectory => _datadirectory.Value;


        /// <summary>
        /// Gets the data source for DBMS access.
        /// </summary>
        public string DataSource => _datasource.Value;


        /// <summary>
        /// Reading Dispatcher builds and fully configures the HTTPS server if that has not happened
        /// yet.
        /// </summary>
        internal Network.Abstract.IWebDispatcher Dispatcher => ServerHttp.Dispatcher;


        /// <summary>
        /// Collects extra disposables, such as the stop signal and the management presenter, which
        /// Dispose releases after the servers and the log forwarder.
        /// </summary>
        DisposalContext Disposal { get; }


        /// <summary>
        /// Gets the effective program parameters for this setup operation.
        /// </summary>
        public CUBEConfigurationParameters EffectiveParameters => _effectiveparameters.Value;

        /// <summary>
        /// Gets the local installation directory for this host program.
        /// </summary>
        /// <remarks>
        /// Same as working-directory.
        /// </remarks>
        public string InstallationDirectory => WorkingDirectory;


        /// <summary>
        /// Set by -i or -vi; RunInteractive uses it to choose between the repository shell and a
        /// plain wait for ENTER.
        /// </summary>
        public bool IsInteractive { get; set; }


        /// <summary>
        /// Set by ShellMain for service starts; it switches the default action to run-service,
        /// skips the trust callback in Run and makes RunInteractive refuse to run.
        /// </summary>
        internal bool IsRunningAsService { get; set; }


        protected bool IsUnix => OperatingSystemDetector.IsUnix;


        protected ILogFollower LogForwarder => _logforwarder.Value;

        protected ILogFollower LogWriter => _logwriter.Value;


        /// <summary>
        /// Set by --promtls; CertificateCheckOverride reads it for every outgoing TLS server check.
        /// </summary>
        protected bool PromiscuousTls { get; set; }


        protected PfxProtectionService Protection => _protectionservice.Value;


        protected HostProtocol Protocols => _protocols.Value;


        /// <summary>
        /// Gets the repository or host name.
        /// </summary>
        public string RepositoryName
        {
            get
            {
                // Falls back to HostName when no repository name is set; for example, with
                // RepositoryName unset and HostName "alpha" the result is "alpha", which
                // ValidateServerCubeNet then uses to name the PFX file.
                CUBEConfigurationParameters param = EffectiveParameters;
                return param.RepositoryName ?? param.HostName;
            }
        }


        protected CUBE5122Server ServerCubeNet => _cubenetserver.Value;


        public DRATAVELWebServer ServerHttp => _serverhttp.Value;


        /// <summary>
        /// Gets the host certificate (private-key/public-key pair) for the server.
        /// </summary>
        protected X509Certificate2 ServerCertificate => _servercertificate.Value;


        /// <summary>
        /// Resolved through EffectiveParameters, so -p ServiceName=... or the configuration file
        /// can change the name used by install, uninstall and MIF.
        /// </summary>
        public string ServiceName => _servicename.Value;


        protected string ServiceDisplayName => "CUBE Repository Host";


        /// <summary>
        /// Owned through Disposal; RunService blocks on it under Unix until the unloading handler
        /// sets it.
        /// </summary>
        protected ManualResetEvent StopSignal { get; }


        public string WorkingDirectory => _workingdirectory.Value;


        protected bool UseBlockDeviceDriver => true;


        //
        //  constructors & destructors:
        //

        public DRATAVELHostProgram()
        {
            // Disposal must exist before StopSignal is created, because the signal is registered
            // with it right away.
            Disposal = new DisposalContext(true);

            // Created eagerly, unlike the other settings, because option rules write into it while
            // the command line is parsed, before any Lazy value is resolved.
            CommandLineParameters = new CUBEConfigurationParameters();

            StopSignal = new ManualResetEvent(false);
            Disposal.AddDisposal(StopSignal);

            // Only the factories are bound here; nothing is resolved, so constructing the program
            // reads no files and creates no directories or servers.
            _argumentparser     = new(ValidateArgumentParser);
            _effectiveparameters = new(ValidateEffectiveParameters);
            _configurationparameters = new(ValidateConfigurationParameters);
            _protectionservice  = new(ValidateProtectionService);
            _datadirectory      = new(ValidateDataDirectory);
            _serverhttp         = new(ValidateServer);
            _cubenetserver     = new(ValidateServerCubeNet);
            _connectionstring   = new(ValidateConnectionString);
            _logforwarder        = new(ValidateLogForwarder);
            _logwriter          = new(ValidateLogWriter);
            _servercertificate  = new(ValidateServerCertificate);
            _backupfilename     = new(ValidateBackupFileName);
            _catalogname        = new(ValidateCatalogName);
            _datasource         = new(ValidateDataSource);
            _workingdirectory   = new(ValidateWorkingDirectory);
            _commandfiles       = new();
            _givenactions       = new();
            // ValidateActions is an iterator, so ToArray forces it once; an unsupported action
            // word then throws on the first Actions read, before any action runs.
            _actions            = new(
                () => ValidateActions().ToArray()
                );
            _servicename        = new(ValidateServiceName);
            _protocols          = new(ValidateProtocols);
        }


        /*
         * actions and command line argument handling:
        */

        protected bool Verbose { get; private set; }

        protected bool ShowValidation { get; set; }

        protected bool ShowConversion { get; set; }


        /// <summary>
        /// Submits one information entry whose header is the message and whose data are the extra
        /// objects.
        /// </summary>
        protected void Print(string message, params object[] data)
        {
            Common.Log.CreateInformation().
                WithHeader(message).
                WithData(data).
                Submit();
        }


        /// <summary>
        /// Throws ApplicationException with the message when the condition is false; does nothing
        /// otherwise.
        /// </summary>
        protected void Check(bool condition, string message)
        {
            if (!condition)
            {
                throw new ApplicationException(message);
            }
        }


        /// <summary>
        /// Level 1 (-v, -vi) turns on Verbose, ShowValidation and four trace flags; level 2 (-ll)
        /// turns on Verbose and the extended log format but not validation output; any other level
        /// changes nothing.
        /// </summary>
        protected void SetVerbosity(int level)
        {
            switch (level)
            {
                case 1: Verbose = true; ShowValidation = true;
                    ClassTrace.SetTrace(typeof(DRATAVELConfiguratorTraceFlag), true);
                    ClassTrace.SetTrace(typeof(DRATAVELConfiguratorStateTraceFlag), true);
                    ClassTrace.SetTrace(typeof(CUBEPublisherVerboseTraceFlag), true);
                    ClassTrace.SetTrace(typeof(ServiceInstallerVerboseTraceFlag), true);
                break;

                case 2:
                    Verbose = true;
                    Log.DefaultFormat = LogPrinterFormat.extended;
                break;
            }
        }


        /// <summary>
        /// Must run after ParseCommandLine, because reading LogWriter and LogForwarder resolves
        /// EffectiveParameters, and with it the log destination, directory and service name given
        /// on the command line.
        /// </summary>
        void InstallLogForwarder()
        {
            if (LogWriter is ILogFollower logwriter)
            {
                LogContext.Default.AddFollower(logwriter);
            }
            if (LogForwarder is ILogFollower logsender)
            {
                LogContext.Default.AddFollower(logsender);
                this.Trace(Verbose, "M4630-08: log forwarding to " + EffectiveParameters.LogDestination.Quote() + " enabled:",
                    ObjectDebugFormatter.ToDebugString(EffectiveParameters)
                    );
                // TraceFlags from the configuration are applied only when a forwarder exists; the
                // text is split on spaces, commas and semicolons with empty parts dropped, so
                // "http, sql" enables the "http" and "sql" groups.
                string flags = EffectiveParameters.TraceFlags;
                if (flags is not null)
                {
                    foreach (string tag in flags.Split([' ', ',', ';'], StringSplitOptions.RemoveEmptyEntries).
                        Select(s => s.Trim()))
                    {
                        EnableTrace(tag);
                    }
                }
            }
        }


        /// <summary>
        /// Enables tracing for the given tag.
        /// </summary>
        /// <param name="tag">
        /// Trace tag.
        /// </param>
        public void EnableTrace(string tag)
        {
            // Known tags map to fixed groups of trace flags, and "http" and "https" are synonyms;
            // any other tag is looked up as a type name and enabled if found, otherwise only a
            // warning is logged, so a mistyped tag never stops the program.
            switch (tag)
            {
                case "http":
                case "https":
                    ClassTrace.SetTrace(typeof(HttpServerVerboseTraceFlag), true);
                    ClassTrace.SetTrace(typeof(HttpServerWarningsTraceFlag), true);
                    ClassTrace.SetTrace(typeof(HttpServerSummaryTraceFlag), true);
                break;

                case "server":
                    ClassTrace.SetTrace(typeof(DRATAVELDispatcherVerboseTraceFlag), true);
                break;

                case "libdb":
                    ClassTrace.SetTrace(typeof(SQL2DB.Diagnostics.EngineVerboseTraceFlag), true);
                    ClassTrace.SetTrace(typeof(SQL2DB.Diagnostics.EngineInstallerTraceFlag), true);
                    ClassTrace.SetTrace(typeof(SQL2DB.Diagnostics.EngineLogReaderTraceFlag), true);
                    ClassTrace.SetTrace(typeof(Tools.Build.LibraryBuilderTraceFlag), true);
                    ClassTrace.SetTrace(typeof(SQL2DB.Diagnostics.EngineDebugBuildTraceFlag), true);
                    ClassTrace.SetTrace(typeof(Tools.Build.CompilerOutputTraceFlag), true);
                break;

                case "cube":
                    ClassTrace.SetTrace(typeof(DRATAVELWebTaskIOTraceFlag), true);
                break;

                case "sql":
                    ClassTrace.SetTrace(typeof(DRATAVELDatabaseSQLTraceFlag), true);
                break;

                case "validation":
                    ShowValidation = true;
                break;

                case "backup":
                    ClassTrace.SetTrace(typeof(CUBE4711BackupFileVerboseTraceFlag), true);
                break;

                case "storage":
                    ClassTrace.SetTrace(typeof(CUBE4711BackupFileVerboseTraceFlag), true);
                    ClassTrace.SetTrace(typeof(CUBE4725StorageInstallerVerboseTraceFlag), true);
                    ClassTrace.SetTrace(typeof(CUBE4725StorageInstallerEventsTraceFlag), true);
                break;

                case "network":
                    ClassTrace.SetTrace(typeof(HttpServerWarningsTraceFlag), true);
                    ClassTrace.SetTrace(typeof(CUBE5122VerboseTraceFlag), true);
                break;

                case "developer-setup":
                    ClassTrace.SetTrace(typeof(DRATAVELIgnoreServiceRunningTraceFlag), true);
                break;

                default:
                    if (PartialTypeResolver.TryResolve(tag, null, out Type type))
                    {
                        this.Trace(true, "M4632-10: trace flag " + type.Name.SQLIDQuote() + " enabled.");
                        ClassTrace.SetTrace(type, true);
                    }
                    else
                    {
                        this.Warning(true, "W4630-09: trace option " + tag.Quote() + " was not supported.");
                    }
                break;
            }
        }


        /// <summary>
        /// Only records the argument; the path is made absolute and checked later, in
        /// ValidateWorkingDirectory.
        /// </summary>
        void SetWorkingDirectory(string argument)
        {
            _givenworkdir = argument;
        }


        /// <summary>
        /// The -p rule splits "Name=value" at the first '=' with empty parts dropped, so
        /// "Port=8443" gives name "Port" and value "8443", "Port=" gives only a name and a null
        /// value, and an empty argument gives no parts, which makes First throw.
        /// </summary>
        void SetCommandProperty(string[] arguments)
        {
            string name = arguments.First();
            string value = arguments.Skip(1).FirstOrDefault();

            // The name must match a data member of CUBEConfigurationParameters, otherwise
            // ArgumentException stops parsing; the value is passed as a string to SetValue.
            FieldOrPropertyMember member = CommandLineParameters.GetType().GetDataMember(name);
            if (member is not null)
            {
                member.SetValue(CommandLineParameters, value);
            }
            else
            {
                throw new ArgumentException("E4630-10: property " + name.Quote() + " was not supported.");
            }
        }


        void SetCommandFile(string filename)
        {
            _commandfiles.Enqueue(filename);
        }


        /// <summary>
        /// Records the word for ValidateActions and returns true for every argument it is given.
        /// </summary>
        bool AddAction(string argument)
        {
            _givenactions.Add(argument);
            return true;
        }


        /// <summary>
        /// Both settings are process-wide ServicePointManager values: idle connections are kept for
        /// 10000 ms, and every TLS server certificate seen through that stack is judged by
        /// CertificateCheckOverride.
        /// </summary>
        void ConfigureNetwork()
        {
            ServicePointManager.MaxServicePointIdleTime = 10000;
            ServicePointManager.ServerCertificateValidationCallback = CertificateCheckOverride;
        }


        void ConfigureRepositoryTrust()
        {
            // Given a key identifier, the callback returns the matching security context only when
            // Protection holds a credential for it and the validator accepts its end certificate
            // for server authentication; otherwise it returns null.
            RepositoryNameValidator.InquireCallback = (keyid) =>
            {
                if (Protection.LookupCredential(keyid) is ISecurityContext ctx)
                {
                    // Validate the connection and trust status:
                    bool success = Protection.Validator.ShouldAccept(
                        DORLERIACertificateUsage.ServerAuthentication,
                        ctx.EndCertificate, null, default);

                    // Rejections are always logged as errors, and successful checks are logged
                    // only in verbose mode.
                    this.Trace(!success || Verbose, success ? LogSeverity.information : LogSeverity.error,
                        "R5258-13: repository owner " + ctx.UserName.Quote() + " trust check " + (success ? "passed" : "rejected") + "."
                        );

                    return success ? ctx : null;
                }
                return null;
            };
        }


        void ConfigureServerMIF(DRATAVELWebServer server)
        {
            // MIF is enabled only when a management domain comes from --mid or the configuration;
            // otherwise only a warning is logged and the server keeps running without it.
            if (EffectiveParameters.ManagementDomain is string mid)
            {
                this.Trace(Verbose, "R5182-06: using management domain " + mid.Quote() + " ...");
                MIManager.Instance.ManagementDomainID = mid;
                MIManager.Instance.ProgramName = ApplicationName;
 
                // Without a configured service name, the program id is "CUHO_" followed by an
                // encoding of the current UTC time from DateTimeEncoding, so each unnamed start
                // gets its own id.
                string pid = EffectiveParameters.ServiceName ?? "CUHO_" + DateTimeEncoding.EncodeBase36(DateTime.UtcNow);
                DRATAVELMIF.ProgramName = pid;

                this.Trace(Verbose, "M5005-06: enable MIF support " + pid.Quote() + " ...");
                DRATAVELMIF.Start();

                // The label is set before registration because RegisterSource receives it as the
                // source name.
                server.Label = "HTTPS";
                DRATAVELMIF.RegisterSource(server, server.Label, Array.Empty<string>());
            }
            else
            {
                this.Trace(Verbose, LogSeverity.warning, "R5182-06: MIF is NOT enabled.");
            }
        }
        

        void ConfigureDirectories(DRATAVELWebServer server)
        {
            // The web application directory is resolved against the installation directory and
            // created if missing; when it is absent or blank, only a warning is logged.
            if (EffectiveParameters.LocalWebApplicationDirectory is string webapplication &&
                !string.IsNullOrWhiteSpace(webapplication))
            {
                server.LocalWebApplicationDirectory = ConvertDirectory(webapplication, createif: true, oninstallpath: true);
            }
            else
            {
                this.Warning(Verbose, "W4830-03: local application directory was not specified.");
            }

            // The default "." is a relative path, so ConvertDirectory combines it with
            // DataDirectory and the cache ends up in the data directory itself.
            string cachedir = EffectiveParameters.LocalCacheDirectory ?? ".";
            server.LocalCacheDirectory = ConvertDirectory(cachedir, createif: true);
            this.Trace(ShowValidation, "M4735-08: using directories:",
                ObjectDebugFormatter.ToDebugString(new
                {
                    server.LocalWebApplicationDirectory,
                    server.LocalCacheDirectory,
                }));
        }
        
        void ConfigureRepositoryCertificate(DRATAVELWebServer server)
        {
            CUBEConfigurationParameters param = EffectiveParameters;

            // The source is chosen by priority: RepositoryCertificate (-u) first, then
            // RepositoryName (-s), then HostName; for example, with only HostName "alpha" set,
            // "alpha" is converted.
            string certificatesource = param.RepositoryCertificate ?? param.RepositoryName  ?? param.HostName;

            // When conversion yields no source, the ArgumentException below is collected by
            // ConfigureServer together with the errors from the other steps.
            if (HostCertificateLoader.ConvertCertificateSource(certificatesource) is HostCertificateSource source)
            {
                // The configured password is applied only if the server does not already hold one,
                // so an existing password is never replaced.
                if (server.PfxPassword is null && param.PfxPassword is string passwordtext)
                {
                    server.PfxPassword = PasswordFactory.FromPlainText(passwordtext);
                }

                // The certificate source is given the working directory before it is handed to the
                // server, and having a repository certificate makes client certificates mandatory.
                source.WorkingDirectory = WorkingDirectory;
                server.RequireClientCertificate = true;
                server.SetCertificateSource(source);

                this.Trace(ShowValidation, "M4833-21: using repository certificate source:",
                    ObjectDebugFormatter.ToDebugString(source),
                    WorkingDirectory
                    );
            }
            else
            {
                throw new ArgumentException("W4830-04: repository certificate was not specified.");
            }
        }
        

        void ConfigureServerAddress(DRATAVELWebServer server)
        {
            CUBEConfigurationParameters param = EffectiveParameters;

            // The address is parsed when it is given and defaults to IPAddress.Any; text that does
            // not parse as an address throws E4735-15.
            if (param.RepositoryLocalIPAddress is string ipaddress)
            {
                if (IPAddress.TryParse(ipaddress, out IPAddress ipaddressvalue))
                {
                    server.Address = ipaddressvalue;
                }
                else throw new ArgumentException(
                    "E4735-15: malformed parameter [RepositoryLocalIPAddress] value " +
                    ipaddress.Quote() + "."
                    );
            }
            else
            {
                server.Address = IPAddress.Any;
            }

            // The port is parsed with int.TryParse, so "8443" gives 8443 and "84x" throws
            // E4735-16; without a setting the server listens on 4712.
            if (param.RepositoryLocalHttpPort is string portstring)
            {
                if (int.TryParse(portstring, out int portvalue))
                {
                    server.Port = portvalue;
                }
                else throw new ArgumentException(
                    "E4735-16: malformed port specification [RepositoryLocalHttpPort] value " +
                    portstring.Quote() + "."
                    );
            }
            else
            {
                server.Port = 4712;
            }
        }

        
        void ConfigureServerHostCertificate(DRATAVELWebServer server)
        {
            var param = EffectiveParameters;

            // HostName is always copied, even when it is null, whereas the host certificate itself
            // is optional.
            server.HostName = param.HostName;

            // When a host certificate is configured it must carry its private key, or Check
            // throws; if it does, client certificates are also required.
            if (ServerCertificate is X509Certificate2 hostcert)
            {
                Check(hostcert.HasPrivateKey, "E5003-07: server certificate private key required.");

                // Enforce client certificate authentication if host authentication is used.
                server.RequireClientCertificate = true;
                server.ServerCertificate = hostcert;
            }
        }

        
        void ConfigureServerDatabase(DRATAVELWebServer server)
        {
            // DataSource creates the data-source directory the VDB connection string names.
            _ = DataSource;
            // BackupFileName resolves CatalogName and DataDirectory on its first read, so this
            // step also triggers those factories.
            server.ConnectionString = ConnectionString;
            server.ActiveBackupMediaURL = BackupFileName;
        }


        void ConfigureServerPermissions(DRATAVELWebServer server)
        {
            CUBEConfigurationParameters param = EffectiveParameters;

            // Supervisor names are passed on only when they are configured; otherwise the server
            // keeps its own defaults.
            if (param.Supervisor is not null)
            {
                server.SetSupervisorNames(param.Supervisor);
            }
        }

        
        void ConfigureServerServices(DRATAVELWebServer server)
        {
            if (EffectiveParameters.RepositoryServices is string services)
            {
                // The split keeps empty entries, so "a, b" becomes "a", "" and "b";
                // ConfigurePublisher later looks for the exact entry "cube/people-4981".
                server.RepositoryServices = services.Split([ ' ', ',', ';' ]).ToArray();
            }
        }


        /// <summary>
        /// Runs last in the sequence, after the certificate steps, and checks the context the
        /// server derived from them; when the server has no security context, nothing is checked.
        /// </summary>
        void CheckServerSecurity(DRATAVELWebServer server)
        {
            CUBEConfigurationParameters param = EffectiveParameters;
            ISecurityContext ctx = server.Security;
            if (ctx is not null)
            {
                // A given RepositoryName must equal the certificate's common name; for example,
                // "alpha" with a certificate for "beta" throws E4830-06.
                if (param.RepositoryName is not null && param.RepositoryName != ctx.CommonName)
                {
                    throw new ApplicationException(
                        "E4830-06: parameter [RepositoryName] does not match certificate, given " +
                        param.RepositoryName.Quote() + ", expected " + ctx.CommonName.Quote() + "."
                        );
                }
                if (!ctx.HasPrivateKey)
                {
                    throw new ApplicationException(
                        "E5059-03: certificate " + ctx.UserName.Quote() + " has no associated private-key."
                        );
                }

                this.Trace(ShowValidation, LogSeverity.highlight,
                    "M4830-05: using repository certificate " +
                    ctx.UserName.Quote() + " (" + DigestFormatter.To20String(ctx.KeyIdentifier) + "):",
                    ctx.CertificateIdentifier,
                    ctx.ToDebugString()
                    );
            }
        }


        /// <summary>
        /// Every step runs even after an earlier one fails, and each failure is logged with its
        /// 1-based step number; for example, a malformed port and a missing certificate source give
        /// two errors, thrown together in one AggregateException that surfaces on the first
        /// ServerHttp read.
        /// </summary>
        DRATAVELWebServer ConfigureServer(DRATAVELWebServer server)
        {
            var param = EffectiveParameters;
            var errors = new List<Exception>();


            // Protection is assigned before any step runs, so all steps see the same protection
            // service.
            server.Protection = Protection;


            // Order matters here: MIF sets the server label before registering it, both
            // certificate steps run before CheckServerSecurity reads server.Security, and
            // directories are resolved before the database step uses the data directory.
            Action<DRATAVELWebServer>[] configurationsequence = 
                [
                    ConfigureServerMIF,
                    ConfigureRepositoryCertificate,
                    ConfigureServerHostCertificate,
                    ConfigureServerAddress,
                    ConfigureDirectories,
                    ConfigureServerDatabase,
                    ConfigureServerPermissions,
                    ConfigureServerServices,
                    CheckServerSecurity,
                ];


            this.Trace(Verbose, "M4630-05: configure server ...", ObjectDebugFormatter.ToDebugString(param));
            int index = 0;
            foreach (Action<DRATAVELWebServer> task in configurationsequence)
            {
                index++;
                try
                {
                    task(server);
                }
                catch (Exception error)
                {
                    this.Warning(Verbose, "W4833-23: configuration step " + index + " error: " + error.Message, error);
                    errors.Add(error);
                }
            }
            if (errors.Any())
            {
                throw new AggregateException("E4833-22: CUBE Repository Host configuration failed with " +
                    errors.Count + " error(s).", errors
                    );
            }

            return server;
        }


        /// <summary>
        /// Runs only when the service list contains "cube/people-4981" and the dispatcher's
        /// publisher implements ICUBE4981PublisherService; the diagnostic shell is enabled only
        /// when EnableDiagnosticShell is exactly "rsh", as --rsh sets it.
        /// </summary>
        void ConfigurePublisher(DRATAVELWebServer server)
        {
            try
            {
                if (server.RepositoryServices?.Contains("cube/people-4981") == true)
                {
                    if (server.Dispatcher.Publisher is ICUBE4981PublisherService publisher)
                    {
                        publisher.EnableDiagnosticShell = "rsh".Equals(EffectiveParameters.EnableDiagnosticShell);
                        this.Trace(Verbose, "M5027-10: using publisher [" + publisher + "] ...");
                        // Initialization is awaited synchronously; any failure, including one
                        // wrapped by Wait, is logged as a warning and not rethrown, so the servers
                        // keep running.
                        publisher.Initialize().Wait();
                        this.Trace(Verbose, "M5073-02: publisher initialization successful.");
                    }
                }
            }
            catch (Exception warning)
            {
                this.Warning(true, "W5073-01: publisher service initialization failed, ignored:", warning);
            }
        }


        /// <summary>
        /// The protocol flags decide which servers start; ServerCubeNet is built on ServerHttp's
        /// dispatcher, so CRRP alone still builds and configures the HTTPS server without starting
        /// it.
        /// </summary>
        void StartServer()
        {
            if ((Protocols & HostProtocol.HTTPS) != 0)
            {
                ServerHttp.Start();
            }
            if ((Protocols & HostProtocol.CRRP) != 0)
            {
                this.Trace(Verbose, "R5122-04: enable CUBE.NET server ...");
                if (EffectiveParameters.CubeNetRelayEndpoints is string endpointsstring)
                {
                    // Relay endpoints are split on spaces, commas and semicolons, and empty
                    // entries are passed on as well.
                    var endpoints = endpointsstring.Split([ ' ', ',', ';' ]);
                    ServerCubeNet.AddRelayEndpoints(endpoints);
                }

                ServerCubeNet.Start();

                if (EffectiveParameters.ManagementDomain is not null)
                {
                    this.Trace(Verbose, "R5182-06: enable CUBE.NET management information ...");
                    // The presenter is registered with Disposal, so Dispose stops it after both
                    // servers.
                    var cubemif = new CubeMifPresenter();
                    Disposal.AddDisposal(cubemif);
                    cubemif.Start();
                }
            }

            // Called whatever the protocol flags are, so reading ServerHttp here builds the HTTPS
            // server even when neither protocol is set.
            ConfigurePublisher(ServerHttp);
        }


        /// <summary>
        /// With no action words given, the default is "help" for shell starts and "run-service" for
        /// service starts; matching ignores case, "status" and "config" both print the
        /// configuration, and "uninstall" and "remove" are aliases.
        /// </summary>
        IEnumerable<ActionDescriptor> ValidateActions()
        {
            if (!_givenactions.Any())
            {
                if (!IsRunningAsService)
                {
                    _givenactions.Add("help");
                }
                else
                {
                    _givenactions.Add("run-service");
                }
            }

            // Descriptors are produced in the order given, so "install status" yields
            // InstallService and then PrintConfig; the first unsupported word throws E4834-04.
            foreach(var action in _givenactions)
            {
                switch (action.ToLower())
                {
                    case "run":
                        yield return new ActionDescriptor(RunInteractive, action);
                    break;
                    case "run-service":
                        yield return new ActionDescriptor(RunService, action);
                    break;
                    case "install":
                        yield return new ActionDescriptor(InstallService, action);
                    break;
                    case "uninstall":
                    case "remove":
                        yield return new ActionDescriptor(UnInstallService, action);
                    break;
                    case "status":
                        yield return new ActionDescriptor(PrintConfig, action);
                    break;
                    case "help":
                        yield return new ActionDescriptor(PrintHelp, action);
                    break;
                    case "config":
                        yield return new ActionDescriptor(PrintConfig, action);
                    break;
                    case "setup":
                        yield return new ActionDescriptor(RunSetup, action);
                    break;
                    default:
                        throw new ArgumentException("E4834-04: action " + action.Quote() + " was not supported.");
                }
            }
        }


        string ValidateDataDirectory()
        {
            // The volume is looked up from the root of the data directory and is only reported in
            // the trace.
            string dir = EffectiveParameters.GetDataDirectory();
            var diskinfo = new DriveInfo(Path.GetPathRoot(dir));

            this.Trace(ShowValidation, "M4735-06: using DATA directory " + dir.Quote() +
                " on volume " + diskinfo.Name.Quote() + ".");

            return dir;
        }

        
        DRATAVELWebServer ValidateServer()
        {
            var server = new DRATAVELWebServer();

            // Construction and configuration happen together, so any configuration failure escapes
            // from the first read of ServerHttp.
            return ConfigureServer(server);
        }
        
        
        CUBE5122Server ValidateServerCubeNet()
        {
            // The PFX path is built from WorkingDirectory and RepositoryName; for example,
            // "/srv/cube" and "alpha" give "/srv/cube/alpha.pfx".
            string pfxfilename = Path.Combine(WorkingDirectory, RepositoryName) + ".pfx";

            // The path is stored as a process-wide default before the server is created, and the
            // new server shares the HTTPS dispatcher.
            NetworkAddressManager.Security.DefaultPfxFileName = pfxfilename;

            this.Trace(Verbose, "R5168-14: using CUBE.NET credential " + pfxfilename.Quote() + ".");

            return new CUBE5122Server(ServerHttp.Dispatcher);
        }


        VersatileCommandLineParser ValidateArgumentParser()
        {
            var parser = new VersatileCommandLineParser();

            // The first argument of AddOptionRule is the number of values an option takes; the
            // callbacks only set fields or CommandLineParameters members, which later resolve
            // through the Lazy factories.
            parser.AddOptionRule(0, "-v|--verbose", _ => SetVerbosity(1));
            parser.AddOptionRule(0, "-i|--interactive", _ => IsInteractive = true);
            parser.AddOptionRule(0, "-vi", _ =>
            {
                IsInteractive = true;
                SetVerbosity(1);
            });
            parser.AddOptionRule(0, "-ll", _ => SetVerbosity(2));
            parser.AddOptionRule(1, "-s|--server", a => CommandLineParameters.RepositoryName = a[0]);
            parser.AddOptionRule(1, "-c|--configuration", a => ConfigurationFileName = a[0]);
            parser.AddOptionRule(1, "-u|--x509-cn", a => CommandLineParameters.RepositoryCertificate = a[0]);
            parser.AddOptionRule(1, "--logto", a => CommandLineParameters.LogDestination = a[0]);
            // --log selects the built-in destination, while --logto takes the destination as its
            // value.
            parser.AddOptionRule(0, "--log", _ => CommandLineParameters.LogDestination = LogDestinationDefault);
            parser.AddOptionRule(1, "-d|--directory", a => SetWorkingDirectory(a[0]));
            // -p takes one "Name=value" argument and splits it at the first '=' only, so values
            // may themselves contain '='.
            parser.AddOptionRule(1, "-p|--property", a =>
                SetCommandProperty(a[0].Split(new[] { '=' }, 2, StringSplitOptions.RemoveEmptyEntries)));
            parser.AddOptionRule(1, "-t|--trace", a => EnableTrace(a[0]));
            parser.AddOptionRule(1, "-f|--file", a => SetCommandFile(a[0]));
            parser.AddOptionRule(0, "--promtls", _ => PromiscuousTls = true);
            parser.AddOptionRule(0, "--rsh", _ => CommandLineParameters.EnableDiagnosticShell = "rsh");
            parser.AddOptionRule(0, "--R5170-08", _ => X4036PublicKeyInfo.EnableKeyCloning = true);
            parser.AddOptionRule(1, "--mid", a => CommandLineParameters.ManagementDomain = a[0]);
            parser.AddOptionRule(0, "--devel", _ => EnableTrace("developer-setup"));
            // Every argument that is not an option becomes an action word.
            parser.AddNonOptionRule(a => AddAction(a));

            return parser;
        }


        CUBEConfigurationParameters ValidateConfigurationParameters()
        {
            //  Setting the file name as default value.
            string defaultconfigFilename = ConfigurationFileName ?? "default.config";
            defaultconfigFilename = Path.Combine(WorkingDirectory, defaultconfigFilename);

            CUBEConfigurationParameters parm;

            // A missing default file gives empty parameters, but a missing file named by -c throws
            // FileNotFoundException.
            if (File.Exists(defaultconfigFilename))
            {
                this.Trace(Verbose, "M5183-07: loading configuration file " + defaultconfigFilename.Quote() + " ...");
                parm = ConfigurationHelper.LoadConfigurationParameters(defaultconfigFilename);
            }
            else if (ConfigurationFileName is not null)
            {
                throw new FileNotFoundException("E5183-07: specified configuration file " +
                    defaultconfigFilename.Quote() + " was not found.");
            }
            else
            {
                parm = new();
            }

            return parm;
        }


        /// <summary>
        /// For each data member, the command-line value wins whenever it is non-null, and otherwise
        /// the configuration-file value is copied; for example, Protocols "cube" from -p overrides
        /// "http" from the file.
        /// </summary>
        CUBEConfigurationParameters ValidateEffectiveParameters()
        {
            CUBEConfigurationParameters configfileparameters = ConfigurationParameters;
            CUBEConfigurationParameters commandlineparameters = CommandLineParameters;
            var effectiveparameters = new CUBEConfigurationParameters();

            foreach(FieldOrPropertyMember member in typeof(CUBEConfigurationParameters).GetDataMembers())
            {
                object value = member.GetValue(commandlineparameters) ?? member.GetValue(configfileparameters);
                member.SetValue(effectiveparameters, value);
            }

            // Default values supplied by program invocation directory:
            effectiveparameters.WorkingDirectory = effectiveparameters.WorkingDirectory ?? WorkingDirectory;

            this.Trace(ShowValidation, "M4734-06: using effective parameters:",
                ObjectDebugFormatter.ToDebugString(effectiveparameters)
                );

            return effectiveparameters;
        }


        string ValidateConnectionString()
        {
            string text = EffectiveParameters.GetConnectionString();
            // The binding is used only to report the provider; the connection string is returned
            // unchanged.
            var parser = DbConnectionFactory.GetBinding(text);

            this.Trace(ShowValidation, "M4630-06: using database provider " + parser.Provider.Quote() + " connection:",
                ObjectDebugFormatter.ToDebugString(parser));

            return text;
        }
        
        
        string ValidateBackupFileName()
        {
            string filename;
            // A configured file name is resolved against DataDirectory unless it is rooted; the
            // default name is the catalog name plus ".bup".
            if (EffectiveParameters.DatabaseBackupFileName is string fn)
            {
                filename = ConvertFile(fn);
            }
            else
            {
                filename = ConvertFile(CatalogName + ".bup");
            }
            this.Trace(ShowValidation, "R4724-01: using backup file " + filename.Quote() + ".");

            return filename;
        }


        string ValidateCatalogName()
        {
            string text;
            // No default applies here, so CatalogName stays null unless DatabaseCatalogName is
            // configured.
            if (EffectiveParameters.DatabaseCatalogName is string dc)
            {
                text = dc;
            }
            else
            {
                text = null;
            }
            this.Trace(ShowValidation, "U4737-11: using database catalog " + text.Quote() + ".");

            return text;
        }


        ILogFollower ValidateLogForwarder()
        {
            ILogFollower forwarder = null;
            // A forwarder is created only when a log destination is set, and the log context's
            // application name is filled in only if it is still empty.
            if (EffectiveParameters.LogDestination is string destination)
            {
                // the collector takes the messages of the application named
                LogContext.Default.Application ??= ApplicationName;
                forwarder = new HttpLogMessageForwarder(destination);
                LogContext.Default.AddFollower(forwarder);
                this.Trace(ShowValidation, "M4630-08: using log follower [" + forwarder + "].");
            }
            return forwarder;
        }


        ILogFollower ValidateLogWriter()
        {
            ILogFollower writer = null;
            // The log directory falls back from LogDirectory to WorkingDirectory to the current
            // directory; for example, service "cuho" in "/srv/cube" logs to
            // "/srv/cube/log.cuho.txt".
            string dir = EffectiveParameters.LogDirectory ??
                WorkingDirectory
                ?? Directory.GetCurrentDirectory();

            string serviceid = EffectiveParameters.ServiceName ?? ServiceNameDefault;
            string logfilename = "log." + serviceid + ".txt";
            logfilename = Path.Combine(dir, logfilename);
            writer = new LocalFileLogWriter(logfilename);
            LogContext.Default.AddFollower(writer);
            this.Trace(ShowValidation, "M4630-08: using log writer [" + writer + "] to " + logfilename.Quote() + ".");

            return writer;
        }

            
        PfxProtectionService ValidateProtectionService()
        {
            return new PfxProtectionService();
        }


        /// <summary>
        /// A null or empty ServerCertificate gives null, and ConfigureServerHostCertificate then
        /// skips host authentication.
        /// </summary>
        X509Certificate2 ValidateServerCertificate()
        {
            string hostcertfilename;
            X509Certificate2 cert = null;

            hostcertfilename = EffectiveParameters.ServerCertificate;
            if (!string.IsNullOrEmpty(hostcertfilename))
            {
                var param = new CredentialParameters();

                // The suffix test is case-sensitive: "host.pfx" is loaded from a file resolved
                // against DataDirectory with the configured password, while any other value, such
                // as "host.PFX", is looked up by name and hash in the machine store.
                if (hostcertfilename.EndsWith(".pfx"))
                {
                    param.FileName = ConvertFile(hostcertfilename);
                    param.Password = PasswordFactory.FromPlainText(EffectiveParameters.ServerCertificatePassword);
                }
                else
                {
                    param.UseStore = true;
                    param.UseMachineStore = true;
                    param.CertHash = EffectiveParameters.ServerCertificateHash;
                    param.Name = hostcertfilename;
                }

                cert = Protection.OpenCredential(param).GetX509Certificate2();
            }
            if (cert is not null)
            {
                this.Trace(ShowValidation, LogSeverity.highlight,
                    "M4630-08: using server certificate " + cert.Subject.Quote() + " digest " + cert.GetCertHashString() + ".");
            }
            else
            {
                this.Warning(ShowValidation, "W4735-18: explicit server certificate was not specified.");
            }

            return cert;
        }


        string ValidateDataSource()
        {
            // The default "Database" is relative, so it becomes a subdirectory of DataDirectory,
            // which is created if missing.
            string sourcefn = EffectiveParameters.DataSource ?? "Database";

            sourcefn = ConvertDirectory(sourcefn, createif: true);

            this.Trace(ShowValidation, "M4633-18: using data-source " + sourcefn.Quote() + ".");

            return sourcefn;
        }


        string ValidateWorkingDirectory()
        {
            string dir;
            // A given -d path is made absolute against the current directory and must already
            // exist; without -d, the current directory is used.
            if (_givenworkdir is string givendir)
            {
                givendir = Path.GetFullPath(givendir);
                if (!Directory.Exists(givendir))
                {
                    throw new DirectoryNotFoundException("E4632-07: CUBE host working-directory " + givendir.Quote() + " was not found.");
                }

                dir = givendir;
            }
            else
            {
                dir = Directory.GetCurrentDirectory();
            }

            this.Trace(ShowValidation, "M4632-08: using working-directory " + dir.Quote() + ".");

            return dir;
        }


        string ValidateServiceName()
        {
            // Resolving this reads EffectiveParameters, and with it the configuration file.
            string text = EffectiveParameters.ServiceName ?? ServiceNameDefault;

            this.Trace(ShowValidation, "U4980-03: using service-name " + text.Quote() + ".");

            return text;
        }


        /// <summary>
        /// These values are only collected for the configuration trace that Run writes in verbose
        /// or service mode.
        /// </summary>
        RuntimeParameters ValidateRuntimeParameters()
        {
            return new RuntimeParameters
            {
                SoftwareVersion = GetType().Assembly.GetName().Version.ToString(),
                OSVersion = Environment.OSVersion.VersionString,
                Platform = Environment.OSVersion.Platform,
                FrameworkVersion = RuntimeInformation.FrameworkDescription,
            };
        }


        HostProtocol ValidateProtocols()
        {
            HostProtocol protocols = HostProtocol.Invalid;
            string text = EffectiveParameters.Protocols;

            // The names are split on spaces, commas and semicolons; with no Protocols setting the
            // set falls back to "http".
            IEnumerable<string> names = text is null ? Enumerable.Empty<string>() : text.Split([ ' ', ',', ';' ]);
            var set = new OrderedSet<string>(names);

            if (!set.Any())
            {
                set.Add("http");
            }
            // "http" and "https" both select HTTPS and "cube" and "crrp" both select CRRP, so
            // "https cube" yields HTTPS|CRRP; unrecognized names add nothing, which can leave the
            // result at Invalid.
            if (set.Contains("http") || set.Contains("https"))
            {
                protocols |= HostProtocol.HTTPS;
            }
            if (set.Contains("cube") || set.Contains("crrp"))
            {
                protocols |= HostProtocol.CRRP;
            }

            return protocols;
        }


        /// <summary>
        /// Pairs an action delegate with the word the user typed, which Run uses in its trace and
        /// failure messages.
        /// </summary>
        protected class ActionDescriptor
        {
            public Action Action { get; }

            public string Name { get; }

            public ActionDescriptor(Action action, string name)
            {
                Action = action;
                Name = name;
            }
        }


        /// <summary>
        /// Plain holder used only for diagnostic output.
        /// </summary>
        protected class RuntimeParameters
        {
            public string SoftwareVersion;
            public string OSVersion;
            public PlatformID Platform;
            public string FrameworkVersion;

            public RuntimeParameters() { }
        }



        /// <summary>
        /// A rooted path is returned unchanged, and a relative one is combined with
        /// InstallationDirectory or DataDirectory; for example, "db.bup" becomes DataDirectory plus
        /// "db.bup". Existence is not checked.
        /// </summary>
        string ConvertFile(string argument, bool oninstallpath = false)
        {
            string output;

            if (Path.IsPathRooted(argument))
            {
                output = argument;
            }
            else if (oninstallpath)
            {
                output = Path.Combine(InstallationDirectory, argument);
            }
            else
            {
                output = Path.Combine(DataDirectory, argument);
            }

            this.Trace(ShowConversion, "M4632-09: file " + argument.Quote() + " -> " + output.Quote() + ".");

            return output;
        }


        string ConvertDirectory(string argument, bool createif = false, bool optional = false, bool oninstallpath = false)
        {
            string output;

            // An empty argument throws unless optional is set, in which case the result is null.
            if (string.IsNullOrEmpty(argument))
            {
                if (!optional)
                {
                    throw new ArgumentException("E4734-08: directory argument required.");
                }
                else
                {
                    output = null;
                }
            }
            else
            {
                // A relative path is resolved like in ConvertFile; a missing directory is then
                // created when createif is set, and otherwise DirectoryNotFoundException is
                // thrown.
                if (Path.IsPathRooted(argument))
                {
                    output = argument;
                }
                else if (oninstallpath)
                {
                    output = Path.Combine(InstallationDirectory, argument);
                }
                else
                {
                    output = Path.Combine(DataDirectory, argument);
                }

                if (!Directory.Exists(output))
                {
                    if (createif)
                    {
                        Directory.CreateDirectory(output);
                    }
                    else
                    {
                        throw new DirectoryNotFoundException("E4633-19: directory " + output.Quote() + " was not found.");
                    }
                }

                this.Trace(ShowConversion, "M4632-09: directory " + argument.Quote() + " -> " + output.Quote() + ".");
            }

            return output;
        }


        public static int Main(string[] args)
        {
            // Assemblies are registered with the object factory before any argument is parsed, so
            // later type lookups, such as trace flags by name and the setup configurator, can find
            // them.
            ObjectFactorySetup.LoadAssemblies(null);
            ObjectFactorySetup.LoadOwnAssembly();
            ObjectFactorySetup.Install();

            int status;

            if (args.Contains("--raas"))
            {
                // --raas is removed wherever it occurs, and the remaining arguments go to
                // ServiceMain.
                status = ServiceMain(args.Where(a => a != "--raas" ).ToArray());
            }
            else
            {
                status = ShellMain(args);
            }

            return status;
        }


        /// <summary>
        /// A two-state scan removes each "--service name" pair and keeps all other arguments; for
        /// example, "--service x -v run" gives service name "x" and arguments "-v run". A trailing
        /// --service without a value leaves the default name.
        /// </summary>
        static int ServiceMain(string[] args)
        {
            var arguments = new List<string>();
            var servicename = ServiceNameDefault;

            int state = 1;
            foreach(string arg in args)
            {
                switch (state)
                {
                    case 1:
                        if (arg == "--service")
                        {
                            state = 2;
                        }
                        else
                        {
                            arguments.Add(arg);
                        }
                    break;
                    case 2:
                        servicename = arg;
                        state = 1;
                    break;
                }
            }

            int result;
            // On Windows, ServiceBase.Run hands control to the service controller and returns 0
            // afterwards; elsewhere the shell path runs with the service flag set.
            if (OperatingSystemDetector.IsWindows)
            {
                ServiceBase.Run(new CUBERepositoryService() { Arguments = arguments.ToArray(), ServiceName = servicename });
                result = 0;
            }
            else
            {
                result = ShellMain(arguments.ToArray(), raas: true);
            }
            return result;
        }


        /// <summary>
        /// The console follower is added before the program exists, so even construction and
        /// parsing messages reach the console.
        /// </summary>
        static int ShellMain(string[] args, bool raas = false)
        {
            LogContext.Default.AddFollower(new ConsoleLogFollower());

            int result = 0;
            using var program = new DRATAVELHostProgram() { IsRunningAsService = raas };
            try
            {
                result = program.Run(args);
            }
            catch (Exception error)
            {
                // Any escaping exception is logged and turned into exit code 7, and the using
                // declaration still disposes the program.
                Log.CreateError()
                    .WithHeader("E4629-08: DRATAVEL Host Program failed:\n" + error.ToSummaryString())
                    .WithExceptionData(error)
                    .Submit();

                result = 7;
            }

            return result;
        }


        /// <summary>
        /// IsValueCreated checks keep Dispose from building servers just to dispose them; the
        /// CUBE.NET server goes first because it uses the HTTPS dispatcher, and Disposal's objects,
        /// such as the stop signal and the presenter, go last.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_cubenetserver.IsValueCreated)
            {
                this.Trace(Verbose, "M5123-07: disposing [" + _cubenetserver.Value + "] ...");
                _cubenetserver.Value.Dispose();
            }
            if (_serverhttp.IsValueCreated)
            {
                this.Trace(Verbose, "M4630-07: disposing [" + _serverhttp.Value + "] ...");
                _serverhttp.Value.Dispose();
            }
            if (_logforwarder.IsValueCreated)
            {
                if (_logforwarder.Value is IDisposable disposable)
                {
                    this.Trace(Verbose, "M4630-07: disposing [" + disposable + "] ...");
                    disposable.Dispose();
                }
            }
            if (0 < Disposal.NumberOfObjects)
            {
                this.Trace(Verbose, "M5182-08: disposing " + Disposal.NumberOfObjects + " object(s) ...");
                Disposal.Dispose();
            }
            
            base.Dispose(disposing);

            this.Trace(Verbose, "M4630-07: cleanup completed.");
        }


        /// <summary>
        /// The step order matters: parsing fills CommandLineParameters before anything resolves
        /// EffectiveParameters, logging and network settings are installed before any action, and
        /// actions run in order, the first failure being rethrown so later actions do not run. The
        /// return value is always 0.
        /// </summary>
        public int Run(string[] args)
        {
            int ret = 0;

            #pragma warning disable IL3000            // No single file disclaimer.
            Assembly assembly = GetType().Assembly;
            Print("CUBE Repository Host Program, v" + assembly.GetName().Version + 
                " (" + assembly.GetName().Name + ", " +
                (Environment.Is64BitProcess ? "64" : "32") + ", " +
                RuntimeInformation.FrameworkDescription + ")\n "
                );
            #pragma warning restore IL3000


            ParseCommandLine(args);

            InstallLogForwarder();

            ConfigureNetwork();

            CUBEConfigurationParameters param = EffectiveParameters;

            if (param.ServiceName != null) LogContext.Default.Application = param.ServiceName;

            if (Verbose || IsRunningAsService)
            {
                this.Trace(true, "M5027-09: CUBE repository host " + (param.RepositoryName ?? param.HostName).Quote() + " configuration:",
                    ObjectDebugFormatter.ToDebugString(ValidateRuntimeParameters()),
                    ObjectDebugFormatter.ToDebugString(param)
                    );
            }

            // Manifest installed SQL database library compatibility requirements:
            bool islibraryinstalled = LibraryInstaller.IsLibraryInstalled;

            // The trust callback is installed only for shell starts.
            if (!IsRunningAsService)
            {
                ConfigureRepositoryTrust();
            }

            DbProviderDetector.Verbose = Verbose;
            DbProviderDetector.DetectDrivers();

            foreach(var action in Actions)
            {
                try
                {
                    this.Trace(Verbose, "M4843-06: action " + action.Name.Quote() + " ...");
                    action.Action();
                }
                catch (Exception error)
                {
                    this.Warning(true, "E4383-05: action " + action.Name.Quote() + " failed:", error);
                    throw error.PreserveStackTrace();
                }
            }

            return ret;
        }


        void RunInteractive()
        {
            // This action is refused when running as a service.
            if (IsRunningAsService)
            {
                throw new InvalidOperationException("E4834-15: CUBE repository cannot run interactive service.");
            }

            bool waitforcancel = false;

            // A startup failure is only logged, so the shell or the wait below still runs.
            try
            {
                StartServer();
                PrintStartupNotice();
            }
            catch (Exception error)
            {
                this.Warning(true, "W5266-11: server startup failed, continue:\n" + error.ToSummaryString(), error);
            }

            if (IsInteractive)
            {
                new CUBERepositoryShell(this).Run();
            }
            else
            {
                // If reading the console throws, the method waits for Ctrl+C instead, on an event
                // that only the CancelKeyPress handler sets.
                try
                {
                    Print("M4985-24: server started, press ENTER-key to terminate ...");
                    Console.ReadLine();
                }
                catch (Exception error)
                {
                    this.Warning(true, "W4634-09: console unavailable, wait forever: " + error.Message, error);
                    waitforcancel = true;
                }

                if (waitforcancel)
                {
                    using ManualResetEvent signal = new ManualResetEvent(false);
                    Console.CancelKeyPress += (s, e) =>
                    {
                        signal.Set();
                    };
                    signal.WaitOne();
                }
            }
        }


        void PrintStartupNotice()
        {
            // Only the locations of enabled protocols are listed, but the header always reads
            // ServerHttp.HostName and so builds the HTTPS server.
            var loctions = new List<string>();

            if ((Protocols & HostProtocol.HTTPS) != 0)
            {
                loctions.Add(ServerHttp.Location);
            }
            if ((Protocols & HostProtocol.CRRP) != 0)
            {
                loctions.Add(ServerCubeNet.Location);
            }

            Print("M4630-05: CUBE repository host " +
                ServerHttp.HostName.Quote() + " is listening on\n" +
                loctions.Select(l => " · " + l).ToSeparatorList("\n")
                );
        }


        /// <summary>
        /// On Unix the method blocks until StopSignal is set; on other systems it returns right
        /// after the servers start.
        /// </summary>
        void RunService()
        {
            this.Trace(Verbose, "M5003-02: repository server starting ...");
            StartServer();

            this.Trace(Verbose, "M4630-05: repository server running on " + ServerHttp.Location.Quote() + " ...");

            if (IsUnix)
            {
                // Register SIGTERM, a safer way to shutdown a process as spinners can react accordingly:
                AssemblyLoadContext.Default.Unloading += (context) =>
                {
                    Console.WriteLine("R4834-19: CUBE host SIGTERM received, set STOP signal ...");
                    StopSignal.Set();
                };

                this.Trace(Verbose, "M4834-18: CUBE server waiting for STOP signal ...");
                StopSignal.WaitOne();
            }
        }


        void RunSetup()
        {
            // The configurator type is resolved by name at run time and must implement
            // IRepositoryConfigurator, or the cast throws.
            IRepositoryConfigurator configurator = (IRepositoryConfigurator) (Activator.
                CreateInstance(PartialTypeResolver.Resolve("DRATAVEL.Setup.CUBE5003Configurator", null)));

            this.Trace(Verbose, "M5003-24: using configurator [" + configurator + "] ...");

            configurator.WorkingDirectory = WorkingDirectory;
            configurator.ConfigurationFileName = ConfigurationFileName;
            configurator.Protection = Protection;

            try
            {
                // Wait wraps failures, so the error is pruned first; a cancellation only prints a
                // notice, and anything else is rethrown with its stack trace.
                configurator.Start().Wait();
            }
            catch (Exception error)
            {
                error = error.PruneToSignificant();

                if (error is OperationCanceledException)
                {
                    Print("M4991-14: setup cancelled.");
                }
                else throw error.PreserveStackTrace();
            }
        }


        void InstallService()
        {
            // The registered command restarts this program through Main's --raas path; for
            // example, "C:\cube\cuho.dll" on Windows becomes "C:\cube\cuho.exe --raas --service
            // cuho -v -d C:\cube", plus "-c" and the file name when a configuration file was
            // given.
            string cmdArgs = Assembly.GetEntryAssembly().Location;
            if (!OperatingSystemDetector.IsUnix)
            {
                cmdArgs = Path.ChangeExtension(cmdArgs, ".exe");
            }
            cmdArgs += " --raas --service " + ServiceName + " -v -d " + QuoteForCommandLine(WorkingDirectory);
            if (ConfigurationFileName is string configname)
            {
                cmdArgs += " -c " + QuoteForCommandLine(configname);
            }
            this.Trace(true, "M4834-07: service command " + cmdArgs.Quote() + ".");
            ServiceInstallerFactory.GetServiceInstaller().InstallService(cmdArgs, ServiceName, ServiceDisplayName);

            Print("M4980-05: service " + ServiceName.Quote() + " (" + ServiceDisplayName + ") installed.");
        }


        void UnInstallService()
        {
            // The service is removed by the resolved ServiceName, so a -p ServiceName override
            // must match the name used at install time.
            ServiceInstallerFactory.GetServiceInstaller().UnInstallService(ServiceName);
        }


        void PrintHelp()
        {
            using Stream stream = GetType().Assembly.GetResourceStream("cuho-help.txt");
            using StreamReader reader = new StreamReader(stream);
            Log.Create(LogSeverity.network).
                WithHeader(reader.ReadToEnd()).
                Submit();
        }


        void PrintConfig()
        {
            Assembly assembly = Assembly.GetEntryAssembly();
            string location = assembly.Location;
            // A null location stays null, and otherwise only its directory is shown.
            location = location == null ? location : Path.GetDirectoryName(location);

            Print("M4980-04: program configuration:\n" + ObjectDebugFormatter.ToDebugString(EffectiveParameters));

            Print("M5003-10: program version:\n" + ObjectDebugFormatter.ToDebugString(
                new
                {
                    Version = GetType().Assembly.GetName().Version,
                    Product = "CUBE Repository Host",
                    Runtime = RuntimeInformation.FrameworkDescription,
                    BitMode = Environment.Is64BitProcess ? 64 : 32,
                    Platform = Environment.OSVersion.Platform,
                    OSVersion = Environment.OSVersion.Version,
                    IsWindowsOS = OperatingSystemDetector.IsWindows,
                    IsLinuxOS = OperatingSystemDetector.IsUnix,
                    AssemblyName = assembly.GetName().Name,
                    InstallationDirectory = location,
                }));
        }


        bool CertificateCheckOverride( object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // A plain X509Certificate is wrapped in an X509Certificate2, because the validator
            // takes the X509Certificate2 type.
            if (certificate is not X509Certificate2 cert)
            {
                cert = new X509Certificate2(certificate);
            }
            // --promtls (promiscuous TLS) accepts every server certificate, as the shell's option does.
            return PromiscuousTls || Protection.Validator.ShouldAccept(DORLERIACertificateUsage.ServerAuthentication, cert, chain, sslPolicyErrors);
        }


        /// <summary>
        /// State 1 parses the direct arguments once; state 2 drains the command-file queue one file
        /// at a time, and since a file may contain -f itself, newly queued files are handled in the
        /// same loop. State 0 ends it.
        /// </summary>
        void ParseCommandLine(string[] args)
        {
            int state = 1;

            while (0 < state)
            {
                switch (state)
                {
                    case 1:     // First pass main arguments:
                        var nonoptionargs = ArgumentParser.Parse(args).ToArray();
                        state = 2;
                    break;

                    case 2:     // Handling of command files (treated as assigned arguments):
                        if (0 < _commandfiles.Count)
                        {
                            var filename = _commandfiles.Dequeue();
                            string unhandled;
                            string arguments = ReadCommandFile(filename);
                            // A whole command file is parsed as one string, and any text the
                            // parser leaves unhandled makes Check throw E4630-15.
                            unhandled = ArgumentParser.Parse(arguments);
                            this.Check(string.IsNullOrEmpty(unhandled), "E4630-15: unhandled command file arguments: " +
                                unhandled?.ToSeparatorList());
                        }
                        else state = 0;
                    break;
                }
            }
        }


        string ReadCommandFile(string filename)
        {
            string text = File.ReadAllText(filename);
            // Every run of whitespace, line breaks included, becomes one space, so "-v\n  run\n"
            // becomes "-v run ".
            text = new Regex(@"\s+").Replace(text, (m) => " ");
            return text;
        }


        string QuoteForCommandLine(string argument)
        {
            // Only arguments containing whitespace are quoted; trailing backslashes are doubled so
            // the closing quote is not read as escaped, so "C:\My Data\" becomes "\"C:\My
            // Data\\\"".
            if (Regex.IsMatch(argument, @"\s"))
            {
                argument = "\"" + Regex.Replace(argument, @"(\\+)$", "$1$1") + "\"";
            }

            return argument;
        }


        /// <summary>
        /// The values are 0, 1 and 2, so HTTPS and CRRP are separate bits that can be combined with
        /// | and tested with &amp;, and Invalid (0) means no protocol.
        /// </summary>
        public enum HostProtocol
        {
            Invalid,
            HTTPS,
            CRRP,
        }
    }
}
