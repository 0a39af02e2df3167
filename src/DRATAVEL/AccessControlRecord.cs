namespace DRATAVEL
{
    namespace Data
    {
        /// <summary>
        /// One user's privilege on an item; the user name is an account name, not an email address.
        /// </summary>
        public class AccessControlEntry
        {
            public string UserName; // owner/recipient account name (not email)
            public AccessPrivilege Privilege;   // access level for the above account name
        }

        public class AccessControlRecord : AccessControlEntry
        {
            public bool IsRevoke;   // preform revocation
            public bool IsQuery;    // preform query, and possible revoke...
            /// <summary>
            /// Zero means no initial quota is set.
            /// </summary>
            public long InitialQuota;   // initial quota for this, if non-zero
            public PermissionLevel Permission;  // delegation depth/permission for that user
        }

        public class AccessControlResult
        {
            /// <summary>
            /// Outcome of applying one record to the named user.
            /// </summary>
            public int Disposition;
            public string UserName; 
            public PermissionLevel Permission;
        }
    }
}
