/*
 * Declares empty classes that serve only as type keys for trace switches. Code elsewhere in this
 * program checks them with ClassTrace.IsTraceEnabled(typeof(...)). The classes carry no members,
 * so their only meaning comes from their type and base type. Inheritance groups related flags
 * under a shared base. Some groups hang under DRATAVELTraceFlag, while others are their own roots,
 * so a maintainer adding a flag should choose its base type on purpose.
 */
namespace DRATAVEL
{
    namespace Diagnostics
    {
        /// <summary>
        /// Root of the main family. Most flags in this first group derive from it directly.
        /// </summary>
        public class DRATAVELTraceFlag { }
        public class DRATAVELWarningsTraceFlag : DRATAVELTraceFlag { }
        public class DRATAVELHandlerTraceFlag : DRATAVELTraceFlag { }
        public class DRATAVELAuthenticationTraceFlag : DRATAVELTraceFlag { }
        public class DRATAVELDispatcherCallsTraceFlag : DRATAVELTraceFlag { }
        public class DRATAVELDispatcherContextTraceFlag : DRATAVELTraceFlag { }
        public class DRATAVELWebTaskIOTraceFlag : DRATAVELTraceFlag { }
        public class DRATAVELFunctionTraceFlag : DRATAVELTraceFlag { }
        public class DRATAVELDispatcherVerboseTraceFlag : DRATAVELTraceFlag { }
        public class DRATAVELDispatcherEventsTraceFlag : DRATAVELTraceFlag { }
        public class DRATAVELDispatcherBypassSecurityTraceFlag : DRATAVELTraceFlag { }
        public class DRATAVELWebSocketTraceFlag : DRATAVELTraceFlag { }
        /// <summary>
        /// These three flags sit two levels below DRATAVELTraceFlag, under
        /// DRATAVELWebSocketTraceFlag, so they form a sub-group of their own.
        /// </summary>
        public class DRATAVELWebSocketIOTraceFlag : DRATAVELWebSocketTraceFlag { }
        public class DRATAVELWebSocketEventsTraceFlag : DRATAVELWebSocketTraceFlag { }
        public class DRATAVELWebSocketWarningsTraceFlag : DRATAVELWebSocketTraceFlag { }
        public class DRATAVELClientIOTraceFlag : DRATAVELTraceFlag { }
        public class DRATAVELClientEventsTraceFlag : DRATAVELTraceFlag { }
        public class DRATAVELVerboseTraceFlag : DRATAVELTraceFlag { }
        public class DRATAVELConnectTraceFlag : DRATAVELTraceFlag { }
        public class DRATAVELClientStreamsTraceFlag : DRATAVELTraceFlag { }
        public class DRATAVELDatabaseSQLTraceFlag : DRATAVELTraceFlag { }
        public class DRATAVELNotificationManagerTraceFlag : DRATAVELTraceFlag { }
        public class DRATAVELIgnoreServiceRunningTraceFlag : DRATAVELTraceFlag { }

        /// <summary>
        /// This backup-file family has its own root and does not derive from DRATAVELTraceFlag.
        /// </summary>
        public class CUBE4711BackupFileTraceFlag { }
        public class CUBE4711BackupFileVerboseTraceFlag : CUBE4711BackupFileTraceFlag { }
        public class CUBE4711BackupFileWriteTraceFlag : CUBE4711BackupFileTraceFlag { }
        public class CUBE4711BackupFileReadTraceFlag : CUBE4711BackupFileTraceFlag { }
        public class CUBE4711BackupFileIOTraceFlag : CUBE4711BackupFileTraceFlag { }
        public class CUBE4711BackupFileEventsTraceFlag : CUBE4711BackupFileTraceFlag { }
        public class CUBE4711BackupFileSummaryTraceFlag : CUBE4711BackupFileTraceFlag { }

        /// <summary>
        /// The storage installer family is likewise a separate root with its own sub-flags.
        /// </summary>
        public class CUBE4725StorageInstallerTraceFlag { }
        public class CUBE4725StorageInstallerVerboseTraceFlag : CUBE4725StorageInstallerTraceFlag { }
        public class CUBE4725StorageInstallerEventsTraceFlag : CUBE4725StorageInstallerTraceFlag { }
        public class CUBE4725StorageInstallerSummaryTraceFlag : CUBE4725StorageInstallerTraceFlag { }

        /// <summary>
        /// These three flags have no base class at all, so they belong to no group.
        /// </summary>
        public class CUBEBackupDetailsTraceFlag { }
        public class CUBEBackupVerboseTraceFlag { }
        public class CUBERetentionProcedureTraceFlag { }

        /// <summary>
        /// All three configurator flags derive directly from DRATAVELTraceFlag. The events and
        /// state flags are not subclasses of DRATAVELConfiguratorTraceFlag.
        /// </summary>
        public class DRATAVELConfiguratorTraceFlag : DRATAVELTraceFlag { }
        public class DRATAVELConfiguratorStateTraceFlag : DRATAVELTraceFlag { }
        public class DRATAVELConfiguratorEventsTraceFlag : DRATAVELTraceFlag { }

        /// <summary>
        /// The publisher family is another separate root, not under DRATAVELTraceFlag.
        /// </summary>
        public class CUBEPublisherTraceFlag { }
        public class CUBEPublisherVerboseTraceFlag : CUBEPublisherTraceFlag { }
        public class CUBEPublisherValidatorTraceFlag : CUBEPublisherTraceFlag { }
        public class CUBEPublisherPromiscousTlsTraceFlag : CUBEPublisherTraceFlag { }

        /// <summary>
        /// The host root derives from DRATAVELTraceFlag. The relay and verbose flags under it
        /// therefore sit two levels below the main root.
        /// </summary>
        public class CUBE5122HostTraceFlag : DRATAVELTraceFlag { }
        public class CUBERepositoryRelayAPITraceFlag : CUBE5122HostTraceFlag { }
        public class CUBERepositoryRelayEventsTraceFlag : CUBE5122HostTraceFlag { }
        public class CUBE5122VerboseTraceFlag : CUBE5122HostTraceFlag { }

        /// <summary>
        /// The client root also derives from DRATAVELTraceFlag. Its six sub-flags, including the
        /// CUBENetClient ones, all derive from CUBE5122ClientTraceFlag.
        /// </summary>
        public class CUBE5122ClientTraceFlag : DRATAVELTraceFlag { }
        public class CUBENetClientIOTraceFlag : CUBE5122ClientTraceFlag { }
        public class CUBENetClientVerboseTraceFlag : CUBE5122ClientTraceFlag { }
        public class CUBENetClientWarningsTraceFlag : CUBE5122ClientTraceFlag { }
        public class CUBE5122ClientVerboseTraceFlag : CUBE5122ClientTraceFlag { }
        public class CUBE5122ClientNotificationsTraceFlag : CUBE5122ClientTraceFlag { }
        public class CUBE5122ClientEventsTraceFlag : CUBE5122ClientTraceFlag { }
        public class CUBE5122ClientIOTraceFlag : CUBE5122ClientTraceFlag { }
    }
}
