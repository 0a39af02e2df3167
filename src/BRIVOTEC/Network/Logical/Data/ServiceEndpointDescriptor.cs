/*
 * Describes a service endpoint with its address, an origin address, adapter bindings and an expiry
 * time; ToString shows only the address, printing "SEP()" when it is null.
 */
using System;
using System.Collections.Generic;
using BRIVOTEC.Network.Physical.Elements;

namespace BRIVOTEC.Network.Logical.Data;

public class ServiceEndpointDescriptor
    {
        public NetworkAddress ServiceAddress;
        public NetworkAddress Origin;
        public List<AdapterData> Bindings;

        public DateTime ExpirationTime;

        public ServiceEndpointDescriptor()
        {

        }

        public override string ToString()
        {
            return $"SEP({this.ServiceAddress?.ToString()})";
        }
    }
