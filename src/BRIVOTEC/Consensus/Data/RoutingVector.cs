/*
 * Holds a version, a quotient and a weights array behind get-only properties. ToString shows only
 * the version and the quotient, not the weights.
 */
using BRIVOTEC.Consensus.Exceptions;
using DRATAVEL.Data;
using Common;
using System;

namespace BRIVOTEC.Consensus.Data
{
    [ObjectDebugCompact]
    public class RoutingVector
	{
		public long Quotient {get;}
        public long Version {get;}
        public long[] Weights {get;}

        public RoutingVector(long version, long quotient, long[] weights)
        {
			Version = version;
			Quotient = quotient;
			Weights = weights;
		}

		public override string ToString() => GetType().Name + "(" + Version + ", " + Quotient + ")";
	}
}
