/*
 * Declares a persistent record pairing a consensus key with a master timestamp and an integer
 * disposition.
 */
using System;
using BRIVOTEC.Network;
using System.Xml.Serialization;
using System.Net.Sockets;
using System.Xml.Schema;
using Common;

namespace BRIVOTEC.Consensus.Data.Persistent
{
    public class ConsensusKeySetupData
    {
        public ConsensusKey Key;
        public DateTime MasterTS;
        public int Disposition;
    }
}
