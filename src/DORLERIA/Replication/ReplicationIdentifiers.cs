/*
 * Holds the content-type strings that label manifests, change sets, publications, access control,
 * repository manifests, user messages, and group certificates and quorums.
 */
namespace DORLERIA.Replication
{
    public static class ReplicationIdentifiers
    {
        /// <summary>
        /// Each value is a const, so it is copied into every assembly compiled against it; after a
        /// value changes, those callers must be rebuilt to see the new string.
        /// </summary>
        public const string ManifestContentType = "x-application/aonrpl-4271-07-01";
        public const string ChangeSetContentType = "x-application/aonrpl-4271-07-03";
        public const string PublicationContentType = "x-application/pub-4381-20-02";
        public const string UserManifestContentType = "x-application/pub-4381-20-01";
        public const string AccessControlContentType = "x-application/colsec-4394-10-01";
        public const string RepositoryManifestContentType = "x-application/pub-4504-17-repository";
        public const string UserMessageContentType = "x-application/message-4530-05";
        /// <summary>
        /// Group certificate and quorum types use the quasadex/ prefix, unlike the others, so do not
        /// normalise them.
        /// </summary>
        public const string GroupCertificateContentType = "quasadex/group-cert-4535-09";
        public const string GroupQuorumContentType = "quasadex/group-quorum-4538-05";
    }
}
