/*
 * Synchronous data access contract of the repository catalog, grouped into configuration,
 * authentication and certificates, anchors and queries, content tracking, retention, replication
 * status, jobs and backups. Each call takes and returns plain request or record types, and
 * optional parameters default to null or to a fixed count.
 */
using System;
using System.Collections.Generic;
using DRATAVEL.Data;
using DRATAVEL.Security;
using Security.Context;


namespace DRATAVEL
{
    /// <summary>
    /// Data access interface of the repository catalog
    /// </summary>
    public interface IDRATAVELDA
    {
        ConfigurationResponse ConfigurationControl(ConfigurationRequest request);

        AuthorizationTicket AuthCheck(string token);
        void AuthRequest(byte[] verifier, string token, AuthRequestParameters arp);
        AuthTokenData AuthValidate(object verifier);
        CertificateStatus CertificateRegister(CertificateParameters certificate);
        CertificateData[] CertificateLookup(SignerReference keyid);
        void AuthClientCertificate(string sessionidentifier, AuthRequestParameters cp);
        PermissionUserInfo PermissionsRead(string username);

        AttachResult Attach(byte[] anchorkey, AttachParameters p, SignatureStatus sigstat);
        DeleteResponse Delete(DeleteRequest request);
        /// <summary>
        /// Manifest is overloaded for group member records and for access control records, each
        /// returning a result array of its own kind.
        /// </summary>
        GroupMemberResult[] Manifest(GroupMemberRecord[] records);
        AccessControlResult[] Manifest(AccessControlRecord[] records);
        QueryResponse Query(byte[] anchorkey, QueryParameters p);
        QuotaResponse Quota(QuotaRequest request);
        RetentionResponse Retain(RetentionRequest request);
        StatusResponse Status(StatusRequest request);
        SubscribeResponse Subscribe(SubscribeRequest request);

        ContentStatus ContentReport(byte[] contentkey, ContentEventCode eventcode, long? filesize = null, string containeruri = null);
        ContentContainerCollection ContentContainers();
        ContentStatusCollection ContentListing(int afterkey, int maxcount);
        ContentStatus ContentInfo(int key, byte[] contentkey = null);
        ContentContainerStatus ContentContainerRegister(string uri);

        /// <summary>
        /// Unless told otherwise, RetentionControl acts on content, and policyname may be null.
        /// </summary>
        RetentionResult RetentionControl(byte[] itemkey, RetentionAction action, string policyname = null, RetentionKind itemkind = RetentionKind.Content);
        void RetentionCollect(int policyid);

        ConsensusReplicationStatus ReplicationStatus(byte[] itemkey = null, string itemkind = null);

        void JobSchedule(JobParameters parameters);
        /// <summary>
        /// maxcount defaults to 1, so a plain call asks for a single job after the given time.
        /// </summary>
        JobStatusCollection JobFetch(DateTime after, int maxcount = 1);
        void JobReport(JobResult jobresult);

        IEnumerable<BackupStatus> BackupListing();
        BackupStatus BackupSetup(BackupParameters parameters);
        /// <summary>
        /// Both backupid and backuplabel are optional and null by default.
        /// </summary>
        BackupStatus BackupInquiry(int? backupid = null, string backuplabel = null);
        /// <summary>
        /// error defaults to null, for reports that carry no exception.
        /// </summary>
        void BackupReport(int backupid, BackupDisposition disposition, Exception error = null);
    }
}
