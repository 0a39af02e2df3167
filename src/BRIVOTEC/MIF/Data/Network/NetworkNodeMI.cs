/*
 * Self record of a network node: its address and the full name of its concrete type.
 */
using Common;
using MIF;

namespace BRIVOTEC.MIF.Data.Network
{
    public class NetworkNodeMI
    {
        public string? Implementation;

        public string? Address;
    }
}
