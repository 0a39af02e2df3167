using DRATAVEL.Extensions;
using DRATAVEL.Network.Abstract;
using DRATAVEL.Security;
using Common;
using Communication.Server.HTTP;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Communication.Server.HTTP.Data;
using Security.Context;
using DORLERIA.Database;
using DORLERIA.Security;
using DORLERIA.Security.Data;

namespace DRATAVEL.Network
{
    /// <summary>
    /// DRATAVEL Internet Web Server
    /// </summary>
    public class DRATAVELWebServer : HttpServerMif, ICubeRepositoryServer
    {
        /// <summary>
        /// Gets or sets the active backup media d r url.
        /// </summary>
        /// <value>
        /// The active backup media d r url.
        /// </value>
        public string ActiveBackupMediaURL
        {
            get; set;
        }
        /// <summary>
        /// Gets or sets the connection string.
        /// </summary>
        /// <value>
        /// The connection string.
        /// </value>
        public string ConnectionString
        {
            get; set;
        }
        /// <summary>
        /// Gets the CCM.
        /// </summary>
        /// <value>
        /// The CCM.
        /// </value>
        public IClientCertificateManager CCM
        {
            get
            {
                return _ccm.Value;
            }
        }
        /// <summary>
        /// Gets the dispatcher.
        /// </summary>
        /// <value>
        /// The dispatcher.
        /// </value>
        public IWebDispatcher Dispatcher
        {
            get
            {
                return _dispatcher.Value;
            }
        }
        /// <summary>
        /// Gets or sets the local cache directory.
        /// </summary>
        /// <value>
        /// The local cache directory.
        /// </value>
        public string LocalCacheDirectory
        {
            get; set;
        }
        /// <summary>
        /// Gets or sets the local web application directory.
        /// </summary>
        /// <value>
        /// The local web application directory.
        /// </value>
        public string LocalWebApplicationDirectory
        {
            get; set;
        }
        /// <summary>
        /// Gets the web handler.
        /// </summary>
        /// <value>
        /// The web handler.
        /// </value>
        internal DRATAVELWebHandler Handler
        {
            get
            {
                return _handler.Value;
            }
        }
        /// <summary>
        /// Gets or sets the name of the PFX file.
        /// </summary>
        /// <value>
        /// The name of the PFX file.
        /// </value>
        public string PfxFileName
        {
            get; set;
        }
        /// <summary>
        /// Gets or sets the PFX directory.
        /// </summary>
        /// <value>
        /// The PFX directory.
        /// </value>
        public string PfxDirectory
        {
            get; set;
        }
        /// <summary>
        /// Gets or sets the PFX password.
        /// </summary>
        /// <value>
        /// The PFX password.
        /// </value>
        public object PfxPassword
        {
            get; set;
        }
        /// <summary>
        /// Gets or sets the name of the X509 common.
        /// </summary>
        /// <value>
        /// The name of the X509 common.
        /// </value>
        public string X509CommonName
        {
            get; set;
        }
        /// <summary>
        /// Gets or sets the x509 thumbprint.
        /// </summary>
        /// <value>
        /// The x509 thumbprint.
        /// </value>
        public string X509CertHash
        {
            get; set;
        }
        /// <summary>
        /// Gets or sets the protection.
        /// </summary>
        /// <value>
        /// The protection.
        /// </value>
        public PfxProtectionService Protection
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
        /// <summary>
        /// Gets or sets the repository services.
        /// </summary>
        /// <value>
        /// The repository services.
        /// </value>
        public string[] RepositoryServices { get; set; }
        /// <summary>
        /// Gets or sets the security.
        /// </summary>
        /// <value>
        /// The security.
        /// </value>
        public ISecurityContext Security
        {
            get
            {
                return _security.Value;
            }
            set
            {
                SetSecurity(value);
            }
        }
        /// <summary>
        /// Gets or sets the security source.
        /// </summary>
        /// <value>
        /// The security source.
        /// </value>
        public HostCertificateSource SecuritySource { get; set; }
        /// <summary>
        /// Gets or sets the supervisor names.
        /// </summary>
        /// <value>
        /// The supervisor names.
        /// </value>
        public string SupervisorNames
        {
            get
            {
                return _supervisornames.ToSeparatorList(";");
            }
            set
            {
                SetSupervisorNames(value);
            }
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="DRATAVELWebServer"/> class.
        /// </summary>
        public DRATAVELWebServer()
        {
            Label = "DRATAVELWebServer";
            // By default the server listens only on loopback, port 10017. Change Address and Port
            // before starting to expose it elsewhere.
            Address = IPAddress.Parse("127.0.0.1");
            Port = 10017;
            // Everything is created lazily, so properties can be set in any order until the first
            // access. The dependency chain runs handler -> dispatcher -> security -> protection.
            _dispatcher = new Lazy<IWebDispatcher>(ValidateDispatcher);
            _handler = new Lazy<DRATAVELWebHandler>(ValidateWebHandler);
            _protection = new Lazy<PfxProtectionService>(ValidateProtection);
            _ccm = new Lazy<IClientCertificateManager>(ValidateClientCertificateManager);
            _security = new Lazy<ISecurityContext>(ValidateSecurity);
            _supervisornames = new HashSet<string>();
        }
        /// <summary>
        /// Returns a string that represents this instance.
        /// </summary>
        /// <returns>
        /// A string that represents this instance.
        /// </returns>
        public override string ToString()
        {
            return GetType().Name;
        }
        /// <summary>
        /// Gets the show validation.
        /// </summary>
        /// <value>
        /// The show validation.
        /// </value>
        protected bool ShowValidation
        {
            get
            {
                return Verbose;
            }
        }
        /// <summary>
        /// Like security, a given protection service is used only if it is set before Protection is
        /// first read. After that the cached instance stays.
        /// </summary>
        private void SetProtection(PfxProtectionService value)
        {
            _givenprotection = value;
        }
        private PfxProtectionService _givenprotection;
        private PfxProtectionService ValidateProtection()
        {
            return _givenprotection ?? new PfxProtectionService();
        }
        private DRATAVELWebHandler ValidateWebHandler()
        {
            return new DRATAVELWebHandler(Dispatcher);
        }
        /// <summary>
        /// Creating the dispatcher installs the server certificate first, which reads Security and
        /// so fixes the security context. From then on, calling SetSecurity throws, and later
        /// changes to SecuritySource, X509CommonName or X509CertHash have no effect.
        /// </summary>
        private IWebDispatcher ValidateDispatcher()
        {
            InstallServerCertificate();
            var _v = new DRATAVELWebDispatcher();
            {
                // The dispatcher reads these values once, when it is first created. Set the cache
                // directory, connection string, location and web application directory before
                // anything touches Dispatcher.
                _v.
                WithLocalCacheDirectory(LocalCacheDirectory).
                WithConnectionString(ConnectionString).
                WithRepositoryLocation(Location).
                WithSecurity(Security).
                WithWebServer(this);
            }
            _v.Configuration.LocalWebApplicationDirectory = LocalWebApplicationDirectory;
            _v.Configuration.ActiveBackupMediaURL = ActiveBackupMediaURL;
            return _v;
        }
        private ISecurityContext _givensecurity;
        /// <summary>
        /// Picks the credential in a fixed order: a security context given by the caller, then
        /// SecuritySource, then a machine-store certificate found by X509CommonName (and
        /// X509CertHash, if set). If none of these is set the result is null, and the server runs
        /// without security.
        /// </summary>
        private ISecurityContext ValidateSecurity()
        {
            string _t = null;
            object _credarg = null;
            try
            {
                ISecurityContext _v;
                if (_givensecurity != null)
                {
                    _t = "opening given security [" + _givensecurity?.ToString() + "]";
                    _v = _givensecurity;
                }
                else
                {
                    var _source = SecuritySource;
                    if (_source != null)
                    {
                        _credarg = _source;
                        _v = HostCertificateLoader.OpenCredential(Protection, _source);
                    }
                    else if (X509CommonName != null)
                    {
                        _t = "opening certificate " + X509CommonName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate);
                        var _credential = new CredentialParameters
                        {
                            UseStore = true,
                            UseMachineStore = true,
                            Name = X509CommonName,
                            CertHash = X509CertHash,
                        };
                        _credarg = _credential;
                        _v = Protection.OpenCredential(_credential);
                    }
                    else
                    {
                        _t = "no security";
                        _v = null;
                    }
                }
                // A missing credential is only a warning. The server still starts, but
                // InstallServerCertificate then has no certificate to install from it.
                if (_v == null)
                {
                    Warning("W4508-09: CUBE server security was not configured, run anyway.");
                }
                else
                {
                    Trace(Verbose || ShowValidation, "M4508-10: using repository credential " + _v.UserName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " [" + _v + "]", _v?.ToDebugString());
                }
                return _v;
            }
            catch (Exception _x)
            {
                _t = (_t != null) ? "E4579-13: " + _t + " failed: " + _x.Message : _x.Message;
                Common.Log.CreateError()
                   .WithHeader(_t)
                   .WithFormattedData(_credarg)
                   .WithExceptionData(_x)
                   .Submit();
                throw new System.ApplicationException(_t, _x);
            }
        }
        /// <summary>
        /// This needs the dispatcher's database accessor, so reading CCM before the dispatcher
        /// exists creates the dispatcher and fixes security.
        /// </summary>
        private IClientCertificateManager ValidateClientCertificateManager()
        {
            var _v = new DRATAVEL.Security.ClientCertificateManager();
            _v.Database = Dispatcher.GetDatabaseAccessor(null);
            _v.Protection = Protection;
            Trace(ShowValidation, "M4687-03: using [" + _v + "].");
            return _v;
        }
        /// <summary>
        /// Sets the source of the certificate.
        /// </summary>
        /// <param name="source">The source.</param>
        public void SetCertificateSource(HostCertificateSource source)
        {
            SecuritySource = source;
        }
        /// <summary>
        /// Sets the supervisor access.
        /// </summary>
        /// <param name="names">The names.</param>
        public void SetSupervisorAccess(IEnumerable<string> names)
        {
            Dispatcher.SetSupervisorAccess(names);
        }
        /// <summary>
        /// transform the value in the dispatcher.
        /// </summary>
        /// <param name="argument">The argument.</param>
        public void SetSupervisorNames(string argument)
        {
            var _names = argument.Split(new char[] { ';', ',', ' ' }, System.StringSplitOptions.RemoveEmptyEntries).Select(s=>s.Trim()).ToArray();
            if (_names.Any())
            {
                Trace(ShowValidation, "M4931-05: supervisor access granted to " + _names.Length + " names:", _names.ToSeparatorList("\n"));
                SetSupervisorAccess(_names);
            }
        }
        /// <summary>
        /// Disposes the specified disposing.
        /// </summary>
        /// <param name="disposing">if set to <c>true</c> [disposing].</param>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // The dispatcher is disposed only if it was created. Reading Value here would
            // otherwise build it, opening security and installing a certificate during disposal.
            if (_dispatcher.IsValueCreated)
            {
                (_dispatcher.Value as System.IDisposable)?.Dispose();
            }
        }
        /// <summary>
        /// Called when [before start].
        /// </summary>
        protected override void OnBeforeStart()
        {
            // The certificate must be in place before base.OnBeforeStart starts listening. The
            // call is repeatable: once ServerCertificate is set, it is not replaced.
            InstallServerCertificate();
            // The dispatcher is initialized before the handler mapping is added, so that no
            // request reaches the handler before the dispatcher is ready.
            Dispatcher.Initialize();
            AddHandlerMapping("/", Handler);
            base.OnBeforeStart();
        }
        /// <summary>
        /// Called when [after start].
        /// </summary>
        protected override void OnAfterStart()
        {
            base.OnAfterStart();
            Trace(true, "M4403-14: CUBE server " + Location + " started.");
        }
        /// <summary>
        /// Called when [validate client certificate].
        /// </summary>
        /// <param name="p">The p.</param>
        /// <returns></returns>
        protected override CertificateValidationResult OnValidateClientCertificate(CertificateValidationParameters p)
        {
            // Every client certificate is checked by the manager, which looks it up in the
            // repository database.
            if (CCM != null)
            {
                return CCM.ValidateCertificate(p);
            }
            else
            {
                Warning(true, "W4687-02: CUBE repository CCM unavailable, certificate rejected.");
                return null;
            }
        }
        /// <summary>
        /// The given context is only picked up when Security is first read. Once the lazy value
        /// exists, a later assignment would be silently ignored, so it is refused.
        /// </summary>
        private void SetSecurity(ISecurityContext value)
        {
            if (_security.IsValueCreated)
                throw new System.InvalidOperationException("E4508-11: security was already created.");
            _givensecurity = value;
        }
        private void InstallServerCertificate()
        {
            // A certificate that was assigned to ServerCertificate directly takes precedence, and
            // Security is then never used for it.
            if (ServerCertificate == null && Security != null)
            {
                var _x509cert = Security.GetX509Certificate2(false);
                if (_x509cert != null)
                {
                    ServerCertificate = _x509cert;
                }
                else
                {
                    // The server keeps going without a certificate taken from the security
                    // context. Whether it can still serve HTTPS then depends on the base server.
                    Warning("W4365-17: unable to use [" + Security?.ToString() + "] as a server certificate.");
                }
            }
            if (ServerCertificate is X509Certificate2 _x509)
            {
                Trace(Verbose || ShowValidation, "M4508-11: using http server certificate " + _x509.Subject.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " (" + _x509.GetCertHashString() + "):");
            }
        }
        private readonly Lazy<IWebDispatcher> _dispatcher;
        private readonly Lazy<DRATAVELWebHandler> _handler;
        private readonly Lazy<PfxProtectionService> _protection;
        private readonly Lazy<IClientCertificateManager> _ccm;
        private readonly Lazy<ISecurityContext> _security;
        private readonly HashSet<string> _supervisornames;
    }
}
