/*
 * Declares a persistent node record holding the last RTS time, a routing version and a number of
 * keys.
 */
using System;
using BRIVOTEC.Network;
using System.Xml.Serialization;
using System.Net.Sockets;
using System.Xml.Schema;
using Common;
namespace BRIVOTEC.Consensus.Data.Persistent
{
    public class ConsensusNodeSetupData
    {
		public DateTime LastRTS;
		public long RoutingVersion;
        public long NumberOfKeys;
    }
}
