/*
 * Pairs an address with its routing vector, either set through the properties or copied from a
 * candidate.
 */
using BRIVOTEC.Network;
using DRATAVEL.Data;
using Common;

namespace BRIVOTEC.Consensus.Data
{
    public class RoutingRecord
	{
		public NetworkAddress Address { get; set; }
		public RoutingVector Routing { get; set; }
        
		public RoutingRecord()
		{ }

		public RoutingRecord(Candidate candidate)
		{
			Address = candidate.Address;
			Routing = candidate.Routing;
		}	
	}
}
