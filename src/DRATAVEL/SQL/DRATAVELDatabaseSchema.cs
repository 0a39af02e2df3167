/*
 * Describes the database schema that DRATAVELDatabaseFactory installs through SqlSchemaInstaller.
 * The template carries an application name, a version string and the names of the embedded
 * resources to load: table definitions, CUBE_P_ stored procedures and a final XML upgrade
 * resource.
 */
using System.Reflection;
using Common.Data;

namespace DRATAVEL.SQL
{
	public class DRATAVELDatabaseSchema : SqlSchemaTemplate
	{
		public DRATAVELDatabaseSchema()
		{
			ApplicationName = @"DRATAVELSchema";
			Version = @"1.0.5211.5";
			// Resources are looked up in the assembly of the runtime type, so a subclass declared
			// in another assembly would resolve them there. The procedures called by
			// DatabaseAccessorBase, such as CUBE_P_CertificateRegister, CUBE_P_CertificateLookup
			// and CUBE_P_ContentRead, are among the names listed here.
			AddResourceFiles(GetType().Assembly,"CUBE_ANCHOR", "CUBE_ANCHOR_REPLICATION", "CUBE_CONTENT_CONTAINER", "CUBE_CONTENT", "CUBE_CONTENT_BINDING", "CUBE_ATTACHMENT", "CUBE_ATTACHMENT_ACCESS", "CUBE_ATTACHMENT_JOURNAL", "CUBE_USER", "CUBE_GROUP", "CUBE_USER_GROUP", "CUBE_USER_PRIVILEGE", "CUBE_VOUCHER_STATUS", "CUBE_USER_VOUCHER", "CUBE_PUBLIC_KEY", "CUBE_CERTIFICATE", "CUBE_SESSION", "CUBE_ACCESS_TOKEN", "CUBE_SIGNATURE", "CUBE_POLICY", "CUBE_POLICY_COLLECT", "CUBE_POLICY_REPLICATION", "CUBE_RETENTION", "CUBE_RETENTION_JOURNAL", "CUBE_RETENTION_HISTORY", "CUBE_CONTINGENT", "CUBE_NODE", "CUBE_CONFIGURATION", "CUBE_JOB", "CUBE_JOB_HISTORY", "CUBE_NOTIFICATION", "CUBE_BACKUP", "CUBE_MASTER", "CUBE_MASTER_ACTIVE", "CUBE_ATTACHMENT_MASTER", "CUBE_NODE_ROUTING", "CUBE_CONTINGENT_MEMBER", "CUBE_P_UserEstablish", "CUBE_P_GroupRegister", "CUBE_P_GroupMemberAdd", "CUBE_P_UserRegister", "CUBE_P_JobSchedule", "CUBE_P_JobFetch", "CUBE_P_JobReport", "CUBE_P_AnchorSetModified", "CUBE_P_AnchorRegister", "CUBE_P_ContentControl", "CUBE_P_ContentReport", "CUBE_P_ContentRead", "CUBE_P_CertificateRegister", "CUBE_P_BackupControl", "CUBE_P_ATTACH", "CUBE_P_QUERY", "CUBE_P_STATUS", "CUBE_P_SUBSCRIBE", "CUBE_P_QUOTA", "CUBE_P_Authenticate", "CUBE_P_CertificateLookup", "CUBE_P_AttachmentAccessSet", "CUBE_P_AttachmentNotifyRead", "CUBE_P_PolicyRegister", "CUBE_P_PolicySetModified", "CUBE_P_RetentionControl", "CUBE_P_RetentionCollect", "CUBE_P_ConfigurationControl", "CUBE_P_PolicyRead", "CUBE_P_GroupMemberRegister", "CUBE_P_PermissionsRead", "CUBE_P_PermissionSet", "CUBE_P_RR_Retentions", "CUBE_P_RR_Policy", "CUBE_P_ReplicationRead", "CUBE_P_ReplicationStatus", "CUBE_P_RW_Anchor", "CUBE_P_RW_Attachment", "CUBE_P_RW_AccessControl", "CUBE_P_RW_Policy", "CUBE_P_RW_Signature", "CUBE_P_RW_Retention", "CUBE_P_ContingentRegister", "CUBE_P_NetworkNodeRegister", "CUBE_P_NodeOpen", "CUBE_P_NodeLoad", "CUBE_P_NodeSynchronize", "CUBE_P_MasterLoad", "CUBE_P_MasterRegister", "CUBE_P_MasterCapture", "CUBE_P_MasterLoose", "CUBE_P_MasterRefresh", "CUBE_P_AttachmentRead", "CUBE_P_AttachmentCapture", "CUBE_P_ContingentMemberRegister", "CUBE_Upgrade_5135.xml");
		}
	}
}
