/*
 * Derives binary change-set keys by joining the collection URI, author, change-set ID and
 * round-trip ("O") change time with colons and hashing the text with ToSHA256, so equal inputs
 * give the same key.
 */
using System;
using DORLERIA.Changes;
using Common;

namespace DORLERIA.Database
{
    public static class DORLERIADatabaseComputations
    {
        public static byte[] ComputeChangeSetKey(string colluri, string author, ChangeSet changeset)
        {
            // A change set without ChangeTime cannot be keyed, so it throws.
            if (changeset.ChangeTime.HasValue == false)
            {
                throw new ArgumentNullException("ChangeTime");
            }

            DateTime changetime = changeset.ChangeTime.Value;

            return ComputeChangeSetKey(colluri, author, changetime, changeset.ID);
        }

        public static byte[] ComputeChangeSetKey(string colluri, string author, DateTime changetime, string csid)
        {
            return
                new string[] { colluri, author, csid, changetime.ToString("O") }
                .ToSeparatorList(":")
                .ToSHA256();
        }
    }
}
