/*
 * Declares a persistent record for one contingent member. It holds the member's LNA, state,
 * routing version, last modification time and key count, plus its public key info, network name,
 * algorithm OID and key size in bits.
 */
using BRIVOTEC.Network;
using Common;
using System;
using System.Net.Sockets;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace BRIVOTEC.Consensus.Data.Persistent
{
    public class ContingentMemberSetupData
    {
        public NetworkAddress LNA;
        public ContingentNodeState State;
        public long RoutingVersion;
        public DateTime LastModified;
        public long NumberOfKeys;
        public byte[] SubjectPublicKeyInfo;
        public string NetworkName;
        public string AlgorithmOID;
        public int KeyBitSize;
    }
}
