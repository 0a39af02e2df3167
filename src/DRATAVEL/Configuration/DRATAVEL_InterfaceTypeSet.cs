/*
 * Declares which repository API types the serializer may write, and in what order. The class
 * attributes set this list beside the replication set, whose tags start at 200. GetTypes hands
 * over the static list, and each entry's position becomes its tag. The list holds 88 types, so its
 * tags run from 1 to 88 and stay clear of the replication range. For example,
 * AttachmentToBeSigned, the first entry, has tag 1, and AuthenticationResponse, the last, has tag
 * 88.
 */
using Common;
using DRATAVEL.Configuration.Interfaces;
using DRATAVEL.Data;
using DRATAVEL.Replication;
using Security.Context;

namespace DRATAVEL.Configuration
{
    /// <summary>
    /// The types of the repository API that SELRARIASerializer writes (requests, responses, the
    /// status records they carry, notifications and errors), tagged in list order from 1; the
    /// replication records that a PULL result carries follow from tag 200.
    /// </summary>
    [TypeSetSerialization(1, 1, 0)]
    [TypeSetSerialization(typeof(CUBE4711ReplicationTypeSet), 200)]
    public class DRATAVEL_InterfaceTypeSet : ITypeSet
    {
        /// <summary>
        /// The version of the interface (the major and minor version of this type set), which the
        /// client sends as X-CubeAPIVersion.
        /// </summary>
        public const string InterfaceVersion = "1.0";

        /// <summary>
        /// Position is identity here. Inserting or removing an entry anywhere but at the end gives
        /// every later type a different tag, so data written before and after the change no longer
        /// agree on types. The entries are alphabetical up to VoucherStatus and the ones after it
        /// are not, so sorting the list would move those tags too. A list longer than 199 entries
        /// would reach the range from 200 that the replication set uses.
        /// </summary>
        private static readonly Type[] _types =
        {
            typeof(AttachmentToBeSigned),
            typeof(AttachParameterCollection),
            typeof(AttachParameters),
            typeof(AttachRequest),
            typeof(AttachResponse),
            typeof(AttachResult),
            typeof(AttachResultCollection),
            typeof(BackupParameters),
            typeof(BackupStatus),
            typeof(CertificateStatus),
            typeof(ConfigurationRequest),
            typeof(ConfigurationResponse),
            typeof(ConsensusReplicationStatus),
            typeof(ContentBinding),
            typeof(ContentContainerCollection),
            typeof(ContentContainerStatus),
            typeof(ContentStatus),
            typeof(ContentStatusCollection),
            typeof(ContentTrackerSummary),
            typeof(ControlRequest),
            typeof(ControlResponse),
            typeof(DeleteRequest),
            typeof(DeleteResponse),
            typeof(ErrorIndication),
            typeof(GetParameters),
            typeof(GetRequest),
            typeof(GetResponse),
            typeof(GroupMemberRecord),
            typeof(GroupMemberResult),
            typeof(HeadParameters),
            typeof(HeadRequest),
            typeof(HeadResponse),
            typeof(JobParameters),
            typeof(JobResult),
            typeof(JobStatus),
            typeof(JobStatusCollection),
            typeof(ManifestRequest),
            typeof(ManifestResponse),
            typeof(NodeStatus),
            typeof(NotificationAdvise),
            typeof(NotificationControl),
            typeof(NotificationIndication),
            typeof(NotificationRecipient),
            typeof(PermissionRecord),
            typeof(PublisherRequest),
            typeof(PublisherResponse),
            typeof(PullParameters),
            typeof(PullResult),
            typeof(PushRequest),
            typeof(PushResult),
            typeof(PutParameters),
            typeof(PutRequest),
            typeof(PutResponse),
            typeof(QueryParameters),
            typeof(QueryRequest),
            typeof(QueryResponse),
            typeof(QuotaRequest),
            typeof(QuotaResponse),
            typeof(RetentionStatus),
            typeof(RetentionStreamStatus),
            typeof(RetentionResult),
            typeof(RepositoryCertificateStatus),
            typeof(RepositoryEndpointInfo),
            typeof(RepositoryStatus),
            typeof(RetentionParameters),
            typeof(RetentionPolicyStatus),
            typeof(RetentionRequest),
            typeof(RetentionResponse),
            typeof(ServerStatus),
            typeof(SessionStatus),
            typeof(SignatureStatus),
            typeof(StatusRequest),
            typeof(StatusResponse),
            typeof(StorageStatus),
            typeof(StreamKeySet),
            typeof(SubscribeRequest),
            typeof(SubscribeResponse),
            typeof(SubscriptionStatus),
            typeof(VoucherStatus),
            typeof(AccessControlEntry),
            typeof(AccessControlRecord),
            typeof(AccessControlResult),
            typeof(AttachmentAccessControl),
            typeof(AttachmentSignature),
            typeof(SignerReference),
            typeof(ReplicationReadResult),
            typeof(AuthenticationRequest),
            typeof(AuthenticationResponse),
        };

        /// <summary>
        /// Returns the same static array on every call and for every instance, so each caller sees
        /// one order and the tags stay the same for the whole process.
        /// </summary>
        public IEnumerable<Type> GetTypes() => _types;
    }
}
