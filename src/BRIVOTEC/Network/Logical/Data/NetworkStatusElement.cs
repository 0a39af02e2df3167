/*
 * Tagged raw byte payload that forms the wire representation of one network status content entry.
 */
namespace BRIVOTEC.Network.Logical.Data;

    internal class NetworkStatusElement
    {
        public NetworkStatusIdentifier Tag;
        public byte[] Data;

        public NetworkStatusElement()
        {
        }
    }
