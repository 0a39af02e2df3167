/*
 * Key message for congregation, carrying a direction, tokens, routing records, waiting addresses
 * and reports, with a compact string form for logs.
 */
using BRIVOTEC.Network;

using BRIVOTEC.Consensus.Messages.Abstract;
using BRIVOTEC.Consensus.Data;

namespace BRIVOTEC.Consensus.Messages
{
    public sealed class CongregateMessage : KeyMessage
    {
        public const ushort TypeID = 2;

        public CongregationDirection Direction;
        public CongregationToken[] Tokens;
        public RoutingRecord[] Routing;
        public NetworkAddress[] Waiters;
        public Report[] Reports;

        public override string ToString()
        {
            // The direction is shortened to the first character of its name, and the
            // null-conditional lengths print empty when an array is null; Reports is not included.
            return GetType().Name + "(" + Sender + "," + Recipient
                + "," + Direction.ToString().Substring(0, 1) + ","
                + Tokens?.Length + "," + Routing?.Length + "," + Waiters?.Length + ")";
        }
    }
}
