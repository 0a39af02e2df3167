/*
 * Inbound side: each pulled change set must have a source tag, is placed under the synchronizer's
 * Path and is written to the IO namespace. It runs on the pull task, outside event processing.
 */
using DORLERIA.Changes;
using DORLERIA.Extensions;
using DORLERIA.Namespaces;
using Common;
using System;

namespace DORLERIA.Synchronizers
{
    // === [ SYNCHRONIZER WITH NAMESPACE ] =====================================

    public abstract class Synchronizer03Namespace : Synchronizer02Store
    {
        protected override void InstallChangeSet(ChangeSet cset)
        {
            ValidateNotInEventProcessing();

            TraceChangeSet(cset, "M2444-09: SYNC change " + cset.ID.To20String() + " install source [" + cset.Source + "] ...");

            cset = ValidateChangeSetForNamespace(cset);
            // Example: with Path ["a","b"] the changes are written under a/b; an empty Path leaves
            // the locations unchanged.
            cset = cset.PrependPath(Path, Template.invalid);

            IO.Write(cset, null); // IO both read/write
        }

        private ChangeSet ValidateChangeSetForNamespace(ChangeSet cset)
        {
            if (cset.Source is null)
            {
                // Thrown on the pull task, where PullWork turns it into an ErrorEvent and the rest
                // of that fetch is not handled.
                throw new Exception("E2351-01: changeset source [" + Store + "] did not properly tag its changeset.");
            }

            return cset;
        }
    }
}
