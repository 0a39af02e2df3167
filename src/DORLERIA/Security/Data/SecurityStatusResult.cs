using Common;

namespace DORLERIA.Security.Data
{
    /// <summary>
    /// provides the security status result
    /// </summary>
    [DataSetDescriptor(null, null, true)]
    public class SecurityStatusResult
    {
        /// <summary>
        /// the common name
        /// </summary>
        [ColumnDescriptor]
        public string CommonName;

        /// <summary>
        /// the user name
        /// </summary>
        [ColumnDescriptor("contact-view", true, null, false, false, null, 0, null, null, "header", null, null)]
        public string UserName;

        /// <summary>
        /// certificate chain disposition
        /// </summary>
        [ColumnDescriptor]
        public object Disposition;

        /// <summary>
        /// has a private key
        /// </summary>
        [ColumnDescriptor(null, true, null, false, false, "2cm", 0, null, null, "property", null, null)]
        public bool HasPrivateKey;

        /// <summary>
        /// the key code
        /// </summary>
        [ColumnDescriptor("uri", true, null, false, false, null, 0, null, null, "property", null, null)]
        public string KeyID;

        /// <summary>
        /// the workspace URI
        /// </summary>
        [ColumnDescriptor]
        public string WorkspaceURI;

        /// <summary>
        /// the file name
        /// </summary>
        [ColumnDescriptor]
        public string FileName;

        /// <summary>
        /// the parent repository
        /// </summary>
        [ColumnDescriptor("repository-uri", true, null, false, false, null, 0, null, null, null, null, null)]
        public string RepositoryURI;

        /// <summary>
        /// the certificate thumb print string
        /// </summary>
        [ColumnDescriptor]
        public string CertHashString;

    }
}
