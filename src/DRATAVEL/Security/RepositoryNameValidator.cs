using System;
using System.Collections.Generic;
using Common;
using global::Security.Context;

namespace DRATAVEL.Security
{
    /// <summary>
    /// Resolution service to deal with repostiory names around the peer cluster nodes.
    /// This component deals with certificate names. The repository owner name is matched
    /// against the host name, and an owner carrying a key identifier is checked for trust.
    /// </summary>
    public static class RepositoryNameValidator
    {
        /// <summary>
        /// Trust outcomes are cached for the life of the process, keyed by the full owner name, and
        /// never removed.
        /// </summary>
        private static readonly Dictionary<string, TrustStatus> _ownertrust = new Dictionary<string, TrustStatus>();

        /// <summary>
        /// Local host certificate callback.
        /// </summary>
        public delegate global::Security.Context.ISecurityContext InquireOwnerCertificate(string ownername);

        /// <summary>
        /// Callback used to look up the owner's security context by key identifier; without it
        /// no owner carrying a key identifier is trusted.
        /// </summary>
        public static InquireOwnerCertificate InquireCallback { get; set; }

        /// <summary>
        /// Repository host validation function: validates that the hostname matches the owner
        /// reference string part up to the first slash '/' character.
        /// 
        /// If the owner name carries a key identifier after the slash, the owner must also be trusted.
        /// </summary>
        /// <param name="hostname">Host name.</param>
        /// <param name="ownername">Owner name in full.</param>
        /// <returns>Outcome (true is successful).</returns>
        public static bool MatchRepositoryOwnerName(string hostname, string ownername)
        {
            bool outcome;
            string[] owner;
            string ownerhost;
            string keyid = null;

            // Only the first two slash parts are used; anything after a second slash is ignored
            // for the key identifier.
            owner = ownername.Split('/'); 
            ownerhost = owner[0];

            // The host comparison ignores case; an owner with no slash needs only a host match and
            // no trust check.
            outcome = StringComparer.InvariantCultureIgnoreCase.Equals(hostname, ownerhost);
            if (outcome && 1 < owner.Length)
            {
                keyid = owner[1];

                outcome = IsTrustedOwner(ownername, keyid);
            }
            return outcome;
        }
    
        /// <summary>
        /// Determine if the repository owner is trusted. The outcome is cached per owner name.
        /// </summary>
        /// <param name="ownername">Owner name in full.</param>
        /// <param name="keyid">Owner key identifier, may be null.</param>
        /// <returns>Trust outcome.</returns>
        public static bool IsTrustedOwner(string ownername, string keyid)
        {
            TrustStatus ownerstat;

            lock (_ownertrust)
            {
                // The first call for an owner name fixes its key identifier; later calls with a
                // different keyid get the cached outcome.
                if (!_ownertrust.TryGetValue(ownername, out ownerstat))
                {
                    ownerstat = new TrustStatus(ownername, keyid);
                    _ownertrust.Add(ownername, ownerstat);
                }
            }
            return ownerstat.IsOwnerTrusted;
        }

        private static ISecurityContext InquireOwner(string ownername, string keyid)
        {
            ISecurityContext security = null;

            if (InquireCallback != null)
            {
                // The callback gets the key identifier, while the result is checked against the
                // full owner name including its key part.
                security = InquireCallback(keyid);
                if(security == null)
                {
                    Log.Warning("R5258-13: user " + ownername.Quote() + " lookup unsuccessful.");
                }
                else if (security.UserName != ownername)
                {
                    Log.Warning("R5258-13: user " + ownername.Quote() + " name mismatch, found " + security.UserName.Quote() + ".");
                    security = null;
                }
            }
            else
            {
                Log.Warning("R5258-13: repository [InquireCallback] was not specified.");
            }
            return security;
        }
    
        private class TrustStatus
        {
            System.Lazy<System.Boolean> _istrusted;
            System.Lazy<ISecurityContext> _security;

            public string Name { get; }
            public string KeyIdentifier { get; }

            public bool IsOwnerTrusted => _istrusted.Value;

            public ISecurityContext Security => _security.Value;

            public TrustStatus(string name, string keyid)
            {
                Name = name;
                KeyIdentifier = keyid;

                // Both lookups are lazy, so the callback runs on first use and a missing callback
                // at that time caches distrust permanently.
                _security = new System.Lazy<ISecurityContext>(() => InquireOwner(Name, KeyIdentifier));
                _istrusted = new System.Lazy<bool>(ValidateIsTrusted);
            }

            private bool ValidateIsTrusted()
            {
                bool lookoutcome = false;

                if(this.Security != null)
                {
                    lookoutcome = true;
                }

                if (!lookoutcome)
                {
                    Log.Warning("R5258-13: repository owner " + Name.Quote() + " is NOT trusted.");
                }
                return lookoutcome;
            }        
        }   
    }
}
