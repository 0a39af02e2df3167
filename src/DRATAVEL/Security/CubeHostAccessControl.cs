using System;
using System.Collections.Generic;
using Common;
using DRATAVEL.Data;
using DRATAVEL.Network.Abstract;

namespace DRATAVEL.Security
{
    /// <summary>
    /// The CUBE host access control implemenation.
    /// </summary>
    public class CubeHostAccessControl : IHostAccessControl
    {
        // permission cache settings

        private const double CacheInterval = 10; // 10 seconds

        // database reader/supervisor function call context; requirements:
        // - fcc.DA.PermissionsRead()

        private IFunctionCallContext FCC { get; }

        /// <summary>
        /// Keyed by user name with ordinal, case-sensitive comparison; it is guarded by locking on
        /// itself.
        /// </summary>
        private readonly Dictionary<string, UserEntry> _usertable;

        /// <summary>
        /// Host access control instance.
        /// </summary>
        public CubeHostAccessControl(IFunctionCallContext supervisorfcc)
        {
            FCC = supervisorfcc;
            _usertable = new Dictionary<string, UserEntry>();
        }

        /// <summary>
        /// Indicates if the "Verbose" flag is appled to the <see cref="CubeHostAccessControl"/> class.
        /// </summary>
        protected static bool Verbose => ClassTrace.IsTraceEnabled(typeof(CubeHostAccessControl));

        /// <summary>
        /// Check access to the PermissionLevel from the authorization ticket parameter.
        /// </summary>
        /// <param name="ticket">User name reference for the user to be checked.</param>
        /// <param name="level">Permission level to be checked.</param>
        /// <returns>True is access is granted, false otherwise.</returns>
        public bool CheckAccess(IAuthorizationTicket ticket, PermissionLevel level)
        {
            // A null user name makes the Dictionary lookup below throw ArgumentNullException.
            string username = ticket.UserName;
            UserEntry ue;

            lock (_usertable)
            {
                if (!_usertable.TryGetValue(username, out ue))
                {
                    // Entries are created without a database read; permissions load on the first
                    // CheckAccess of the entry.
                    ue = new UserEntry(this, username);
                    _usertable.Add(username, ue);
                }
            }
            return ue.CheckAccess(level);
        }
    
        /// <summary>
        /// Invalidate cached access entries, and returns true is any of the target
        /// user names were present in the entry cache.
        /// </summary>
        /// <param name="names">Affected user names.</param>
        /// <returns>True is any of the user names existed in the cache. It does NOT indicate
        /// if the permission set of the user is changed.</returns>
        public bool InvalidateAccess(IEnumerable<string> names)
        {
            bool anychange = false;
            lock(_usertable)
            {
                foreach(var username in names)
                {
                    // Removing an entry forces a fresh entry and database read on that user's next
                    // check.
                    if(_usertable.Remove(username))
                    {
                        anychange = true;
                    }
                }
            }
            return anychange;
        }

        private class UserEntry
        {
            private Lazy<PermissionUserInfo> _info;
            private Lazy<HashSet<PermissionLevel>> _permissions;

            private object SyncRoot { get; }
            private CubeHostAccessControl Parent { get; }
        
            

            public string UserName { get; }

            private HashSet<PermissionLevel> Permissions => _permissions.Value;

            public PermissionUserInfo Info => _info.Value;
        
            public DateTime Expires { get; private set; }

            public UserEntry(CubeHostAccessControl parent, string username)
            {
                Parent = parent;
                SyncRoot = new object();

                UserName = username;

                Invalidate();
            }

            /// <summary>
            /// Only a Lazy whose value was already created is replaced; one not yet evaluated is
            /// kept, so a call that is still pending is not duplicated.
            /// </summary>
            private void Invalidate()
            {
                if(_info == null || _info.IsValueCreated)
                {
                    _info = new Lazy<PermissionUserInfo>(ValidateUserInfo);
                }
                if(_permissions == null || _permissions.IsValueCreated)
                {
                    _permissions = new Lazy<HashSet<PermissionLevel>>(ValidatePermissions);
                }
            }

            private PermissionUserInfo ValidateUserInfo()
            {
                var info = Parent.FCC.DA.PermissionsRead(UserName);
                // The expiry is set when the user info is actually read, so each read is valid for
                // CacheInterval seconds. For example, a read at 12:00:00 stays valid until
                // 12:00:10 UTC.
                Expires = DateTime.UtcNow.AddSeconds(CacheInterval);

                return info;
            }

            private HashSet<PermissionLevel> ValidatePermissions()
            {
                return new HashSet<PermissionLevel>(Info.Permissions);
            }
        
            public bool CheckAccess(PermissionLevel level)
            {
                bool present;

                DateTime now = DateTime.UtcNow;
                bool refresh;

                // Reading Permissions here forces the database load on first use, so the first
                // check on a new entry sets Expires before it is compared.
                lock(SyncRoot)
                {
                    try
                    {
                        refresh = Permissions == null || Expires < now;
                    }
                    catch
                    {
                        // a failed read must not stay cached; the next check reads again
                        _info = null;
                        _permissions = null;
                        Invalidate();
                        throw;
                    }
                    if(refresh)
                    {
                        Invalidate();
                    }
                }

                // This read is outside SyncRoot; another thread's Invalidate may swap in a new
                // Lazy in between, and this call then loads that one.
                present = Permissions.Contains(level);

                if (Verbose)
                {
                    Common.LogSeverity severity;
                
                    /* cached: 100, 300 */
                    /* !cached: 250, 400 */

                    if (refresh)
                    {
                        severity = present ? Common.LogSeverity.indication : Common.LogSeverity.error;
                    }
                    else
                    {
                        severity = present ? Common.LogSeverity.debug : Common.LogSeverity.warning;
                    }

                    Common.Log.Create(severity).
                        WithHeader("M4937-15: CUBE access " + (present ? "granted" : "denied") + " to " + 
                            UserName.Quote() + " level " + level.ToString() + ":").
                        WithFormattedData(Info).Submit();
                }
            
                return present;
            }
        }
    }
}
