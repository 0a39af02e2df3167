/*
 * Builds consensus cycles from routing candidates. GetCandidate projects a key onto a node's
 * routing weights to get a score and a 2D position. Propose takes candidates from a routing table
 * for a key until enough distinct available addresses are reached, and ToDebugString prints a
 * cycle's candidates one text line each.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRIVOTEC.Network;
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Exceptions;

namespace BRIVOTEC.Consensus
{
    internal static class ConsensusCycleOperations
    {
        public const int MinimumNumberOfMembers = 3;

        public static String ToDebugString(this ICycle cycle, Func<NetworkAddress, bool> check = null,
            Func<NetworkAddress, CycleIdentifier> getcycle = null)
        {
            // With the defaults no marker and no cycle identifier are printed; a null address or
            // identifier prints as empty text.
            check = check ?? ((u) => false);
            getcycle = getcycle ?? ((u) => null);

            return string.Join("\n", cycle.Candidates.Select(c =>
                "o) " + c.Address?.ToString() + " " + (check(c.Address) ? "*" : " ") + " " +
                c.Routing.Version.ToString("G4") + " " +
                c.Score.ToString("0.000000").PadLeft(20) + " " +
                c.X.ToString("0.000000").PadLeft(20) + " " +
                c.Y.ToString("0.000000").PadLeft(20) + " " +
                c.Angle.ToString("0.00").PadLeft(16) + " " +
                getcycle(c.Address)?.ToString()));
        }

        public static ICycle Propose(IContingentRoutingTable routing, ConsensusKey key, CycleParameters parameters)
        {
            double currentScore = Double.MaxValue;
            List<Candidate> available = new List<Candidate>();
            HashSet<NetworkAddress> required = new HashSet<NetworkAddress>(parameters.RequiredNodes ?? new NetworkAddress[0]);
            // Redundancy is never below MinimumNumberOfMembers, so a requested 1 still needs 3
            // distinct addresses.
            int redundancy = Math.Max(MinimumNumberOfMembers, parameters.Redundancy);

            var unique = new HashSet<NetworkAddress>();
            var checkavailability = parameters.IsAvailable ?? ((a) => true);
            foreach (var i in routing.GetCandidates(key))
            {
                // Every candidate is taken until redundancy distinct available addresses are
                // counted; after that only those tying the last taken score, or required ones, get
                // in. With redundancy 3 and scores 0.1, 0.2, 0.2, 0.5, the first three fill the
                // quota and 0.5 is dropped unless required.
                if (unique.Count < redundancy || i.Score == currentScore)
                {
                    currentScore = i.Score;
                }
                else if (!required.Contains(i.Address))
                {
                    continue;
                }

                available.Add(i);
                // Unavailable candidates stay in the cycle but do not count toward redundancy; a
                // repeated address counts once.
                if (checkavailability(i.Address))
                {
                    unique.Add(i.Address);
                }
            }

            if (unique.Count < redundancy)
            {
                throw new InsufficientCandidatesException($"E3939-01: consensus number of candidates insufficient ({unique.Count}/{redundancy}).");
            }

            return new Cycle(available);
        }

        public static Candidate GetCandidate(NetworkAddress address, RoutingVector routing, ConsensusKey key)
        {
            int i, l;
            Candidate candidate;

            long[] dimensions = new long[3];
            long[] weights = routing.Weights;

            l = weights.Length;
            candidate = new Candidate();
            candidate.Address = address;
            candidate.Routing = routing;
            candidate.Key = key;

            // Dividing by Quotient times the weight count scales each sum per weight; a zero
            // product yields infinity or NaN rather than an exception.
            long quotient = routing.Quotient * l;

            for (i = 0; i < l; i++)
            {
                long dimension = weights[i] * key.Bits[i];
                dimensions[0] += dimension;

                // For 4 weights with products d0..d3, X is (d0+d1-d2-d3) and Y is (d0-d1-d2+d3),
                // each over the quotient, while Score sums all four.
                int angularcorrector = (i < l / 2) ? 1 : -1;
                dimensions[1] += angularcorrector * dimension;

                int radialcorrector = (l / 4 <= i && i < 3 * l / 4) ? -1 : 1;
                dimensions[2] += radialcorrector * dimension;
            }

            candidate.Score = 1.0 * dimensions[0] / quotient;
            candidate.X = 1.0 * dimensions[1] / quotient;
            candidate.Y = 1.0 * dimensions[2] / quotient;
            candidate.Angle = ComputeAngle(candidate.X, candidate.Y);

            return candidate;
        }

        private static Double ComputeAngle(Double x, Double y)
        {
            // Atan2 lies in (-π, π], so the result is in degrees in (0, 360]; the shift by π maps
            // (1, 0) to 180 and (-1, 0) to 360.
            return 360 * (Math.PI + Math.Atan2(y, x)) / (2 * Math.PI);
        }
    }
}
