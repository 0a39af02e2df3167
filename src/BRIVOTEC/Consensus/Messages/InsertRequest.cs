/*
 * Key message that requests an insert, carrying a routing vector, attachment parameters and the
 * addresses waiting on the result.
 */
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Messages.Abstract;
using BRIVOTEC.Network;
using DRATAVEL.Data;

namespace BRIVOTEC.Consensus.Messages
{
    public sealed class InsertRequest : KeyMessage
    {
        public const ushort TypeID = 1;
        public RoutingVector Routing;
        public AttachParameters[] Attachments;
        public NetworkAddress[] Waiters;
    }
}
