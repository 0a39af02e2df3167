/*
 * Internal numeric identifiers for record types, with explicit values so that reordering members
 * keeps them the same. Values fall in bands: 101 to 114 for status and binding records, 120 to 130
 * for results and vouchers, 190 to 192 for authentication and permission, 201 for control, 300 to
 * 349 for replication from header to trailer, 350 to 361 for backup and container status, then 404
 * and 900.
 */
using Common;


namespace DRATAVEL.SQL
{
	[PersistedEnumValues]
	enum RecordTypeID
	{
		AttachResult = 101,
		RetentionStatus = 102,
		ContentStatus = 103,
		RepositoryStatus = 104,
		NodeStatus = 105,
		StorageStatus = 106,
		SessionStatus = 107,
		PolicyStatus = 108,
		JobStatus = 109,
		CertificateStatus = 110,
		RepositoryCertificateStatus = 111,
		SubscriptionStatus = 112,
		NotificationRecipient = 113,
		ContentBinding = 114,
        /// <summary>
        /// Record code in the range 120...129 are reserved 
        /// for internal operation formating only
        /// </summary>
		AccessControlResult = 120,
		GroupMemberResult = 121,
		VoucherStatus = 130,

        AuthAccessTokenData = 190,
        AuthAuthorizationTicket = 191,
		PermissionRecord = 192,

		ControlMasterListRecord = 201,

		ReplicationHeader = 300,
		AnchorReplication = 301,
		AttachmentReplication = 302,
		RetentionReplication = 303,
		SignatureReplication = 304,
		PolicyReplication = 305,
		AccessControlReplication = 306,
		ReplicationTrailer = 349,
		BackupStatus = 350,
        ContentContainerStatus = 360,
        ConsensusReplicationStatus = 361,

        AttachNotFound = 404, // follows an moderny HTTP status code semantics
		ErrorIndication = 900
    }
}
