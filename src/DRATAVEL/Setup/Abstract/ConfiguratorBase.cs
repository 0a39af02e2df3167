/*
 * Keeps the state of the setup dialog. P holds the working parameters and _persisted holds a
 * snapshot of them, so unsaved edits can be detected. The class also holds the credential, the
 * assessment status and a shell that is created on first use. ConfigurationDetect loads the file
 * and opens the certificate it names, and ConfigurationWrite saves the file and takes a new
 * snapshot. Both Detect and CredentialSet keep the shell's security equal to Credential. Errors
 * and certificate installations are queued as events. A queued error is logged, and then the
 * current state is entered again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Common;
using Common.Shell;
using Common.Stateful;
using DORLERIA;
using DORLERIA.Repositories;
using DORLERIA.Repositories.Data;
using DORLERIA.Security;
using DORLERIA.Security.Data;
using DORLERIA.Shell;
using DORLERIA.Shell.Model;
using DRATAVEL.Configuration;
using DRATAVEL.Diagnostics;
using DRATAVEL.Security;
using DRATAVEL.Setup.Data;
using Security.Context;

namespace DRATAVEL.Setup.Abstract
{
    /// <summary>
    /// Base of the interactive host setup: the configuration parameters read from and written to the configuration file
    /// of the working directory, the repository credential, the console dialog and the reports the menus print. The
    /// derived class runs the dialog as a state machine started by <see cref="Start"/>.
    /// </summary>
    internal abstract class ConfiguratorBase : StatefulObject, IRepositoryConfigurator, IConfiguratorToAction
    {
        // Events

        /// <summary>Completes when the setup dialog has ended.</summary>
        protected class StartEvent : WaitableEventTaskBase<int>
        {
        }

        /// <summary>
        /// Carries an exception to ProcessError, which the constructor registers as its handler.
        /// </summary>
        protected class ErrorEvent : EventBase
        {
            public Exception Error { get; }

            public ErrorEvent(Exception error)
            {
                Error = error;
            }
        }

        /// <summary>
        /// Carries a credential from CertificateInstalled through the event queue.
        /// </summary>
        protected class CertificateInstalledEvent : EventBase
        {
            public ISecurityContext Credential { get; }

            public CertificateInstalledEvent(ISecurityContext credential)
            {
                Credential = credential;
            }
        }

        // Fields

        private const string ConfigurationFileNameDefault = "default.config";

        /// <summary>
        /// This is created by Protection when first read, or set through the interface property.
        /// That setter's cast throws InvalidCastException for any type other than
        /// PfxProtectionService.
        /// </summary>
        private PfxProtectionService _protection;
        /// <summary>
        /// The shell is lazy, so it is created with whatever Credential holds when it is first
        /// used.
        /// </summary>
        private readonly Lazy<DORLERIAShellProgram> _shell;
        /// <summary>The parameters as last read from or written to the configuration file.</summary>
        private CUBEConfigurationParameters _persisted;

        // Construction

        protected ConfiguratorBase()
        {
            // The factory reads Credential only when the shell is created. After that,
            // CredentialSet updates the shell directly.
            _shell = new Lazy<DORLERIAShellProgram>(() => new DORLERIAShellProgram { Security = Credential });
            P = new CUBEConfigurationParameters();
            // P and the snapshot both start empty, so ParametersAreModified returns false until
            // something is edited or loaded.
            _persisted = new CUBEConfigurationParameters();
            Status = new AssessmentStatus();
            ConsoleHelper = new InteractiveConsoleHelper();

            // Every ErrorEvent that is queued goes to ProcessError.
            AddHandler<ErrorEvent>(ProcessError);
        }

        // Properties

        public string WorkingDirectory { get; set; }

        /// <summary>
        /// When this is null, the file name "default.config" is used.
        /// </summary>
        public string ConfigurationFileName { get; set; }

        /// <summary>
        /// This explicit implementation shares the same field as the public Protection property.
        /// </summary>
        object IRepositoryConfigurator.Protection
        {
            get => _protection;
            set => _protection = (PfxProtectionService)value;
        }

        /// <summary>
        /// The first read creates the service, and later reads return that same instance.
        /// </summary>
        public PfxProtectionService Protection => _protection ??= new PfxProtectionService();

        public CUBEConfigurationParameters P { get; private set; }

        public AssessmentStatus Status { get; protected set; }

        public ISecurityContext Credential { get; private set; }

        public InteractiveConsoleHelper ConsoleHelper { get; }

        public DORLERIAShellProgram Shell => _shell.Value;

        public bool IsProcessElevated => PlatformHelper.IsProcessElevated();

        /// <summary>The first label of the host name, e.g. "host1" of "host1.example.org".</summary>
        public string CommonName => (P.HostName ?? Dns.GetHostName()).Split('.')[0];

        /// <summary>
        /// When no repository name is set, the host name is used.
        /// </summary>
        public string RepositoryName => P.RepositoryName ?? P.HostName;

        /// <summary>
        /// A port parameter of "8443" gives 8443. A null value or "abc" gives 4712. This property
        /// does not check the range; ConfigurationValidate does.
        /// </summary>
        public int ServerPort => int.TryParse(P.RepositoryLocalHttpPort, out var port) ? port : 4712;

        public string ServiceDisplayName => P.ServiceDisplayName;

        /// <summary>The repository's own location: its HTTPS address, or its relay name when it serves CRRP only.</summary>
        public string RepositoryLocation
        {
            get
            {
                // Without a host name there is no location, so Repository looks up null.
                if (P.HostName == null)
                {
                    return null;
                }
                if (P.Protocols != null && !P.Protocols.Contains("https") && P.CubeNetRelayEndpoints != null)
                {
                    return "crrp:" + P.HostName;
                }
                return $"https://{P.HostName}:{ServerPort}/";
            }
        }

        /// <summary>
        /// The location is looked up again on each read, so it follows later edits to P.
        /// </summary>
        public IRepositoryLocator Repository => RepositoryManager.Lookup(RepositoryLocation);

        protected virtual bool Verbose => ClassTrace.IsTraceEnabled(typeof(DRATAVELConfiguratorTraceFlag));

        protected override bool ShowState => ClassTrace.IsTraceEnabled(typeof(DRATAVELConfiguratorStateTraceFlag));

        /// <summary>
        /// When both the directory and the file name are null, this is "default.config" under the
        /// current directory.
        /// </summary>
        protected string ConfigurationFilePath => Path.Combine(WorkingDirectory ?? ".", ConfigurationFileName ?? ConfigurationFileNameDefault);

        // Start

        public abstract Task Start();

        // Reports

        public void Warning(string message, params object[] data)
        {
            // The message is always logged, whatever the verbose setting.
            Warning(true, message, data);
        }

        protected void Error(string message, params object[] data)
        {
            Trace(true, LogSeverity.error, message, data);
        }

        /// <summary>An error that escapes a dialog step is reported, and the step is taken up again.</summary>
        protected virtual void ProcessError(ErrorEvent e)
        {
            // When Error is null, only the header text is logged.
            Error("E5003-31: CUBE repository setup error:\n" + e.Error?.ToSummaryString(), e.Error);
            // Re-entering the current state runs that step's dialog again.
            OnEnterState(State);
        }

        private void PrintTable(string title, IEnumerable<KeyValuePair<string, object>> rows, LogSeverity severity = LogSeverity.information)
        {
            // The rows are turned into a list once, because they are enumerated twice: for the
            // width and for the text.
            var list = rows.ToList();
            // The width of the longest key aligns the " : " column. For example, "Process" is
            // padded to the 9 characters of "Host name".
            var width = list.Count == 0 ? 0 : list.Max(r => r.Key.Length);
            var text = list.Count == 0 ? "(none)" : string.Join("\n", list.Select(r => r.Key.PadRight(width) + " : " + r.Value));
            // Wait blocks until the box has been printed.
            ConsoleHelper.PrintBox(text, title, severity).Wait();
        }

        // Configuration

        /// <summary>Reads the configuration file (when there is one) and opens the repository certificate it names.</summary>
        protected void ConfigurationDetect()
        {
            var path = ConfigurationFilePath;
            P = ConfigurationHelper.LoadConfigurationParameters(path, false);
            // The snapshot is a separate copy, so later assignments to P show up as modifications.
            _persisted = Copy(P);
            // The message reports whether the file existed, whatever values were loaded from it.
            Trace(Verbose, "M5003-32: configuration " + path.Quote() + (File.Exists(path) ? " loaded." : " not present."));

            // A certificate that cannot be opened only produces a warning, and the credential
            // stays null.
            ISecurityContext credential = null;
            if (P.RepositoryCertificate != null)
            {
                try
                {
                    credential = HostCertificateLoader.OpenCredential(Protection, P.RepositoryCertificate, WorkingDirectory);
                }
                catch (Exception x)
                {
                    Warning("W5003-33: repository certificate " + P.RepositoryCertificate.Quote() + " was not opened: " + x.Message);
                }
            }
            // This is called even with null, so a credential from an earlier detect is cleared.
            CredentialSet(credential);
        }

        protected void ConfigurationWrite()
        {
            var path = ConfigurationFilePath;
            ConfigurationHelper.SaveConfigurationParameters(path, P);
            // The snapshot is taken only after the save succeeds, so a failed save still counts as
            // modified.
            _persisted = Copy(P);
            Trace(true, LogSeverity.success, "M5003-34: configuration " + path.Quote() + " saved.");
        }

        protected bool ParametersAreModified()
        {
            // Each data member of P is compared with the snapshot as a string, by value. Any
            // difference, including null against a value, counts as modified.
            return typeof(CUBEConfigurationParameters).GetDataMembers().Any(m => (string)m.GetValue(P) != (string)m.GetValue(_persisted));
        }

        public bool ParametersAreComplete()
        {
            // Only these five parameters are required here. The certificate and the port are
            // optional.
            return P.HostName != null && P.DataDirectory != null && P.DatabaseProvider != null
                   && P.DatabaseCatalogName != null && P.Protocols != null;
        }

        private static CUBEConfigurationParameters Copy(CUBEConfigurationParameters p)
        {
            var result = new CUBEConfigurationParameters();
            // The values are copied member by member into a new object, so later assignments to P
            // leave the copy unchanged.
            foreach (var m in typeof(CUBEConfigurationParameters).GetDataMembers())
            {
                m.SetValue(result, m.GetValue(p));
            }
            return result;
        }

        protected void ConfigurationSummary()
        {
            // Members whose value is null are left out of the table.
            PrintTable("M5003-35: Configuration " + ConfigurationFilePath,
                       typeof(CUBEConfigurationParameters).GetDataMembers()
                                                          .Where(m => m.GetValue(P) != null)
                                                          .Select(m => new KeyValuePair<string, object>(m.Name, m.GetValue(P))));
        }

        /// <summary>Checks the parameters and prints the findings; the parameters stay as they are.</summary>
        protected void ConfigurationValidate()
        {
            var findings = new List<KeyValuePair<string, object>>();
            // Each check adds a row that reads either "ok" or the problem text.
            void Check(string name, bool valid, string problem)
            {
                findings.Add(new KeyValuePair<string, object>(name, valid ? "ok" : problem));
            }

            Check(nameof(P.HostName), NameValidation.ValidateHostName(P.HostName), "qualified DNS name required");
            // Existence is checked on the resolved path from GetDataDirectory, not on the raw
            // value.
            Check(nameof(P.DataDirectory), P.DataDirectory != null && Directory.Exists(P.GetDataDirectory()), "directory not found");
            // The provider must match "VDB" or "MSSQL" exactly.
            Check(nameof(P.DatabaseProvider), P.DatabaseProvider == "VDB" || P.DatabaseProvider == "MSSQL", "VDB or MSSQL required");
            Check(nameof(P.DatabaseCatalogName), P.DatabaseCatalogName != null && NameValidation.ValidateIdentifier(P.DatabaseCatalogName), "identifier required");
            Check(nameof(P.Protocols), P.Protocols != null, "communication model required");
            // A null port passes, because ServerPort then falls back to 4712. "70000" fails
            // because it is above 65535, and "0" fails as well.
            Check(nameof(P.RepositoryLocalHttpPort), P.RepositoryLocalHttpPort == null || (int.TryParse(P.RepositoryLocalHttpPort, out var port) && 0 < port && port <= ushort.MaxValue), "TCP port required");
            // This checks the credential that was opened, not the certificate parameter.
            Check(nameof(P.RepositoryCertificate), Credential != null, "certificate not available");

            // Every row must read "ok" for the table to be printed with success severity.
            var valid = findings.All(f => "ok".Equals(f.Value));
            PrintTable("M5003-36: Configuration Check", findings, valid ? LogSeverity.success : LogSeverity.warning);
        }

        protected void PlatformSummary()
        {
            PrintTable("M5003-37: Platform Information", new Dictionary<string, object>
            {
                ["Machine"] = Environment.MachineName,
                ["Host name"] = Dns.GetHostName(),
                ["Operating system"] = RuntimeInformation.OSDescription,
                ["Runtime"] = RuntimeInformation.FrameworkDescription,
                ["Process"] = Environment.ProcessPath,
                ["Program"] = Assembly.GetEntryAssembly()?.GetName().ToString(),
                ["Elevated"] = IsProcessElevated,
                ["Working directory"] = Path.GetFullPath(WorkingDirectory ?? "."),
                ["Configuration file"] = Path.GetFullPath(ConfigurationFilePath),
            });
        }

        protected void AssessmentStatusPrint(AssessmentStatus status)
        {
            // GetFields lists only public fields, so properties of AssessmentStatus are not
            // printed.
            PrintTable("M5003-38: Assessment", typeof(AssessmentStatus).GetFields()
                                                                       .Select(f => new KeyValuePair<string, object>(f.Name, f.GetValue(status))));
        }

        // Credential

        /// <summary>The credential is also the shell's: the setup acts on the repository as its owner.</summary>
        protected void CredentialSet(ISecurityContext credential)
        {
            Credential = credential;
            // When the shell has not been created yet, its factory will read the new Credential at
            // creation.
            if (_shell.IsValueCreated)
            {
                _shell.Value.Security = credential;
            }
        }

        public void CertificateInstalled(ISecurityContext credential)
        {
            // The credential is only queued here; it is applied when the state machine handles the
            // event.
            QueueEvent(new CertificateInstalledEvent(credential));
        }

        /// <summary>
        /// The certificate source the host reads: the PFX file the credential was created in (with its empty password),
        /// else the certificate hash to look up in the store.
        /// </summary>
        protected string GetRepositoryCertificateParameter()
        {
            var credential = Credential;
            if (credential == null)
            {
                return null;
            }
            // For example, a credential created in "h.pfx" gives "h.pfx:plain:".
            if (credential is PfxSecurityCredential pfx && pfx.Parameters?.FileName is string file)
            {
                return file + ":plain:";
            }
            // Any other credential gives "certhash:" followed by its certificate hash.
            return "certhash:" + credential.GetCertHashString();
        }

        protected void CertificatePrint()
        {
            ReportCredential(Credential);
        }

        public void ReportCredential(ISecurityContext security)
        {
            var certificate = security?.GetX509Certificate2(true);
            // A null security context also ends up here.
            if (certificate == null)
            {
                ConsoleHelper.PrintBox("Repository certificate is NOT available.", "M5003-39: Repository Certificate", LogSeverity.warning).Wait();
                return;
            }
            PrintTable("M5003-39: Repository Certificate", new Dictionary<string, object>
            {
                ["Subject"] = certificate.Subject,
                ["Issuer"] = certificate.Issuer,
                ["Hash (SHA-1)"] = certificate.GetCertHashString(),
                ["Valid from"] = certificate.NotBefore,
                ["Valid until"] = certificate.NotAfter,
                ["Private key"] = certificate.HasPrivateKey,
                ["User name"] = security.UserName,
            });
        }

        // Repository

        /// <summary>Connects the shell to the repository this host serves and reports the session status.</summary>
        public async Task<RepositorySessionStatus> RepositoryConnect(bool verbose = false)
        {
            var connect = new RepositoryConnectInstruction();
            // Only this host's own repository is connected.
            connect.Repositories.Add(Repository);

            // The instruction context is disposed once the connect instruction has finished.
            using (var ic = Shell.CreateInstructionContext())
            {
                await connect.ExecuteAsync(ic);
            }

            // Since one repository was added, First takes its status.
            var status = connect.Status.First();
            // This updates the shared Status of the configurator, and not a new status object.
            Status.IsConnectionWorking = status.IsConnected;
            if (verbose)
            {
                Trace(true, status.IsConnected ? LogSeverity.success : LogSeverity.warning, "R5003-40: repository connection:", status.ToDebugString());
            }
            return status;
        }

        public void CaptureManifestPublished(IPublicationManifest manifest)
        {
            // The manifest is traced only when verbose tracing is enabled.
            Trace(Verbose, "M5003-41: manifest published:", manifest.ToDebugString());
        }
    }
}
