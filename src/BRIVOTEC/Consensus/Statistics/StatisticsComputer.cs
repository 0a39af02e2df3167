/*
 * Builds a statistics summary for one node by scoring every key in its urn, counting keys per
 * affinity bucket of width 1/1024 and keeping a running mean of the raw scores. It then copies the
 * node's identity, the totals and the sorted buckets into the summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Common;

using BRIVOTEC.Consensus.Data;

namespace BRIVOTEC.Consensus.Statistics
{
    internal static class StatisticsComputer
    {
        public static StatisticsSummary ComputeStatistics(this ConsensusNode node)
        {
            var buckets = new SortedList<double, long>();
            double avg = 0;
            long count = 0;

            int interval = 1024;

            var summary = new StatisticsSummary();
            summary.ContingentName = node.ContingentName;
            summary.Timestamp = UniqueTimeSource.GetUniqueTime();
            summary.Address = node.Address.BAddress;
            summary.NetworkName = node.Address.NetworkName;
            summary.KeyIdentifier = node.Address.PublicKey?.KeyIdentifier;

            foreach (var key in node.Urn.Keys)
            {
                var candidate = ConsensusCycleOperations.GetCandidate(node.Address, node.Routing, key);

                // Rounds the score down to its bucket; for example, 0.5004 becomes
                // floor(512.4)/1024 = 0.5.
                double score = Math.Floor(candidate.Score * interval) / interval;
                long prevnkeys;
                buckets.TryGetValue(score, out prevnkeys);
                buckets[score] = prevnkeys + 1;

                // Running mean: with a mean of 0.4 over two keys, a score of 0.7 gives (0.8 +
                // 0.7)/3 = 0.5.
                avg = (count * avg + candidate.Score) / (count + 1);
                count++;
            }
         
            summary.IsDisabled = node.IsDisabled;
            // Zero when the urn has no keys.
            summary.MaximumNumberOfKeys = buckets.Values.DefaultIfEmpty(0).Max();
            summary.TotalNumberOfKeys = node.Urn.Count;
            summary.AffinityAverage = avg;
            summary.IntervalQuotient = interval;
            // Buckets come out in ascending order of affinity because SortedList keeps its keys
            // ordered.
            summary.Buckets = buckets
                .Select(pair => new StatisticsBucket()
                {
                    Affinity = pair.Key,
                    NumberOfKeys = pair.Value,
                })
                .ToArray();

            return summary;
        }
    }
}
