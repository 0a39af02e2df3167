/*
 * A plain mutable record describing an adapter: its network address, physical endpoint strings,
 * software version, network name and locality flag. ToString shows only the type name.
 */
using System.Collections.Generic;

namespace BRIVOTEC.Network.Physical.Elements
{
    public class AdapterData
    {
        public NetworkAddress       AdapterAddress;
        public List<string>         PhysicalEndpoints               ;
        public int                  SoftwareVersion                 ;
        public string?              NetworkName                     ;
        public bool                 IsLocal                         ;

        public override string      ToString()                      => this.GetType().Name;
    }
}
