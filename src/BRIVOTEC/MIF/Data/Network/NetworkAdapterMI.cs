/*
 * Self record of a network adapter: its local address, buffer pool usage and concrete type name.
 */
using Common;
using MIF;

namespace BRIVOTEC.MIF.Data.Network
{
    public class NetworkAdapterMI
    {
        public string? LocalAddress;

        public int BufferPoolUsage;

        public string? Implementation;
    }
}
