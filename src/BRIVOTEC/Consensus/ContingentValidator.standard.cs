/*
 * Decides whether a contingent has enough member nodes for its manifest's minimum redundancy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRIVOTEC.Contingent;
using BRIVOTEC.Network;

namespace BRIVOTEC.Consensus
{
    // Validate contingent node constituency.
    class ContingentValidator
    {
        public static bool IsContingentComplete(IContingentManifest manifest, IReadOnlyCollection<IContingentNodeMonitor> members)
        {
            var reasons = new List<string>();

            // A contingent needs redundancy plus one members: with MinimumRedundancy 2, three
            // members pass and two fail.
            if (members.Count < manifest.MinimumRedundancy + 1)
            {
                reasons.Add("M5232-06: insufficient number contingent-nodes.");
            }

            return !reasons.Any();
        }
    }
}
