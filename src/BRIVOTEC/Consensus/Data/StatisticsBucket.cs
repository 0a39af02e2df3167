/*
 * Declares one statistics bucket with an affinity value and a key count.
 */
using Common;
using System.Collections.Concurrent;

namespace BRIVOTEC.Consensus.Data
{
	public class StatisticsBucket
	{
		public double Affinity;
		public long NumberOfKeys;
	}
}
