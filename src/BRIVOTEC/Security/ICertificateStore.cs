/*
 * Defines a certificate store that holds certificates indexed by subject, answers lookup and
 * mutual-trust queries, and exposes a SubjectChanged event along with its last-modified time.
 */
using BRIVOTEC.Security.Data;
using BRIVOTEC.Security.Store;

namespace BRIVOTEC.Security
{
    /// <summary>
    /// Represents the owned interface for a certificate stoore instance
    /// </summary>
    public interface ICertificateStore
    {
        IEnumerable<CertificateSubjectStatus> Certificates { get; }
        DateTime LastModified { get; }
        event CertificateStoreEventHandler SubjectChanged;

        /// <summary>
        /// This takes network addresses for issuer and subject, unlike the lookups below, which
        /// take Subject instances.
        /// </summary>
        bool Contains(Network.NetworkAddress issuer, Network.NetworkAddress subject);

        IEnumerable<CubeNetCertificate> GetAllCertificates();

        bool RegisterCertificate(CubeNetCertificate certificate);

        /// <summary>
        /// This and the following lookups return nullable results, so callers must check each one
        /// before using it.
        /// </summary>
        CertificateSubjectStatus? LookupSubjectStatus(Subject subject);

        CubeNetCertificate? LookupSubjectCertificate(Subject subject);

        CubeNetCertificate? LookupCertificate(Subject subject, Subject signer);

        CubeNetCertificate[] GetPeerCertificates(Subject subject);

        bool AreMutuallyTrusting(Subject left, Subject right);

        Subject? GetOtherNodeCert4765(string keyid, string name);
    }
}
