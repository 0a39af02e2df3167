/*
 * Serializable snapshot of a service catalog as a list of publication rows, filled by
 * ServiceCatalogMIAccessor.Read.
 */
using BRIVOTEC.MIF.Data.Network;
using System;
using System.Collections.Generic;

namespace BRIVOTEC.MIF.Network
{
    [Serializable]
    public class Catalog
    {
        // Fields
        public List<ServicePublicationMI> Services;
    }
}
