/*
 * Plain field holder for a node's congregation snapshot: its accepted cycle, pending attachments,
 * existing master list, score, routing and timestamps.
 */
using BRIVOTEC.Network;
using DRATAVEL.Data;

namespace BRIVOTEC.Consensus.Data
{
    public class CongregationToken
    {
        public CycleIdentifier AcceptedCycle;
        public NetworkAddress Address;
        public AttachParameters[] AttachmentsPending;
        public MasterList MasterListExisting;
        public double Score;
        public RoutingVector Routing;
        public DateTime TimeCreated;
        public DateTime LastModified;
    }//class CongregationToken
}
