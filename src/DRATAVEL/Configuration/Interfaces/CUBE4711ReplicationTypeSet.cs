/*
 * Lists the replication and backup record types in a fixed order. The interface type set embeds
 * this list in its tag range from 200, so a PULL result can carry these records.
 */
using Common;
using DRATAVEL.Replication.Data;

namespace DRATAVEL.Configuration.Interfaces
{
    /// <summary>
    /// The replication and backup records that CUBE4711ReplicationSerializer writes, tagged in
    /// list order from 1.
    /// </summary>
    public class CUBE4711ReplicationTypeSet : ITypeSet
    {
        /// <summary>
        /// There are thirteen entries with tags 1 to 13: ReplicationHeader is tag 1 and
        /// BackupFileHeader is tag 13.
        /// </summary>
        private static readonly Type[] _types =
        {
            typeof(ReplicationHeader),
            typeof(ReplicationTrailer),
            typeof(AnchorReplicationRecord),
            typeof(AttachmentReplicationRecord),
            typeof(RetentionReplicationRecord),
            typeof(SignatureReplicationRecord),
            typeof(PolicyReplicationRecord),
            typeof(AccessControlReplicationRecord),
            typeof(CertificateReplicationRecord),
            typeof(ContentReplicationRecord),
            typeof(ContentStreamRecord),
            typeof(ContentBindingRecord),
            typeof(BackupFileHeader),
        };

        public IEnumerable<Type> GetTypes() => _types;
    }
}
