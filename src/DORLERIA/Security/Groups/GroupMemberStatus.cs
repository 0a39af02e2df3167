using System.Linq;
using Security.Context;
using Security.P4536;
using Security.P4536.Data;
using DORLERIA.Security.Data;

namespace DORLERIA.Security.Groups
{
    /// <summary>
    /// provides common status items
    /// </summary>
    internal class GroupMemberStatus : IGroupMemberStatus
    {
        /// <summary>
        /// get result flag
        /// </summary>
        public bool IsAvailable => Disposition == GroupMemberDisposition.Present;

        /// <summary>
        /// get the deciphered CPK used to secure the collection
        /// </summary>
        public ICollectionProtectionKey CPK { get; }

        /// <summary>
        /// get the protection keys
        /// </summary>
        public CollectionProtectionKeySet ProtectionKeys { get; }

        /// <summary>
        /// get groups certificate data
        /// </summary>
        public GroupCertificateData Data { get; }

        /// <summary>
        /// get member disposition
        /// </summary>
        public GroupMemberDisposition Disposition { get; }

        /// <summary>
        /// get the group URI
        /// </summary>
        public string GroupURI { get; }

        /// <summary>
        /// get group member certificate
        /// </summary>
        public byte[] EncodedGMC { get; }

        /// <summary>
        /// get user-name
        /// </summary>
        public string UserName { get; }

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="disposition">is available</param>
        /// <param name="security">security context</param>
        /// <param name="encodedcertficiate">certificate encode</param>
        /// <param name="cpk">certificate protection key</param>
        /// <param name="gcert">group certificate data</param>
        public GroupMemberStatus(GroupMemberDisposition disposition, ISecurityContext security = null,
            byte[] encodedcertficiate = null, ICollectionProtectionKey cpk = null, GroupCertificateData gcert = null)
        {
            // Group URI is null whenever no certificate data was given.
            Data = gcert;
            GroupURI = gcert?.GroupURI;

            Disposition = disposition;
            EncodedGMC = encodedcertficiate;
            // User name is null when no security context was given, as for built-in groups.
            UserName = security?.UserName;
            CPK = cpk;

            ProtectionKeys = new CollectionProtectionKeySet();
            // OfType drops a null key, so CPKs is empty, not a one-element list holding null, when
            // no key was found.
            ProtectionKeys.CPKs = new[] { CPK }.OfType<ICollectionProtectionKey>().ToList();
        }
    }
}
