/*
 * Declares a statistics snapshot for a contingent at a timestamp. It holds identity fields, a
 * disabled flag, key limits and totals, the average affinity, an interval quotient and per-bucket
 * data.
 */
using System;
using Common;
using System.Collections.Concurrent;

namespace BRIVOTEC.Consensus.Data
{
	public class StatisticsSummary
	{
		public string ContingentName;
		public DateTime Timestamp;
		public byte[] Address;
		public bool IsDisabled;
		public long MaximumNumberOfKeys;
		public int TotalNumberOfKeys;
		public double AffinityAverage;
		public int IntervalQuotient;
		public StatisticsBucket[] Buckets;
		public string NetworkName;
		public string KeyIdentifier;
	}
}
