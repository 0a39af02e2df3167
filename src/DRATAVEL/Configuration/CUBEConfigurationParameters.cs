using Common;
using System.Collections.Specialized;

namespace DRATAVEL.Configuration
{
    /// <summary>
    /// The repository host settings, read from the appSettings of a configuration file (keys are
    /// the member names) and from "-p Name=Value" on the command line. Every member is a string,
    /// null when not given.
    /// </summary>
    public class CUBEConfigurationParameters
    {
        public string HostName;
        public string RepositoryName;
        public string RepositoryDisplayName;
        public string RepositoryDescription;
        public string RepositoryCertificate;
        public string PfxPassword;
        public string WorkingDirectory;
        public string DataDirectory;
        public string DataSource;
        public string DatabaseProvider;
        public string DatabaseCatalogName;
        public string DatabaseBackupFileName;
        public string Protocols;
        public string RepositoryLocalIPAddress;
        public string RepositoryLocalHttpPort;
        public string CubeNetRelayEndpoints;
        public string ServerCertificate;
        public string ServerCertificatePassword;
        public string ServerCertificateHash;
        public string LocalCacheDirectory;
        public string LocalWebApplicationDirectory;
        public string ManifestCatalog;
        public string ServiceName;
        public string ServiceDisplayName;
        public string ManagementDomain;
        public string Supervisor;
        public string RepositoryServices;
        public string VoucherCodeDefault;
        public string CapacityDefault;
        public string QuotaDefault;
        public string PublicAccess;
        public string EnableDiagnosticShell;
        public string LogDestination;
        public string LogDirectory;
        public string TraceFlags;
        public string CertificateServiceLocation;

        /// <summary>
        /// DataDirectory, taken relative to WorkingDirectory; WorkingDirectory when not given.
        /// </summary>
        public string GetDataDirectory()
        {
            return Path.GetFullPath(Path.Combine(WorkingDirectory ?? ".", DataDirectory ?? "."));
        }

        /// <summary>
        /// The connection string of the repository database: provider VDB by default, whose data
        /// source is a directory ("Database" by default) taken relative to the data directory; other
        /// providers get DataSource as given.
        /// </summary>
        public string GetConnectionString()
        {
            string provider = DatabaseProvider ?? "VDB";
            string source = DataSource;

            if ("VDB".Equals(provider, StringComparison.InvariantCultureIgnoreCase))
            {
                source = Path.Combine(GetDataDirectory(), source ?? "Database");
            }

            var nvc = new NameValueCollection { { "Provider", provider } };
            if (source != null) nvc.Add("Data Source", source);
            if (DatabaseCatalogName != null) nvc.Add("Initial Catalog", DatabaseCatalogName);

            return nvc.ToAttributeList();
        }
    }
}
