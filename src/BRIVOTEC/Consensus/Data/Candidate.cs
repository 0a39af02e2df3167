/*
 * Mutable data for one candidate node: its address, key, routing, score and plane coordinates.
 */
using BRIVOTEC.Network;

namespace BRIVOTEC.Consensus.Data
{
    public class Candidate
    {
        public double Angle;
        public NetworkAddress Address;
        public ConsensusKey Key;
        public RoutingVector Routing;
        public double Score;
        public double X;
        public double Y;

        /// <summary>
        /// The angle is zero-padded to a fixed width so that strings sort like numbers: 5.5 becomes
        /// "005.50000000", and the address breaks ties.
        /// </summary>
        public string OrderingKey => Angle.ToString("000.00000000") + ":" + Address?.ToString();

        public override string ToString()
        {
            return "C(" + Address?.ToString() + ")";
        }//ToString
    }//class Candidate
}
