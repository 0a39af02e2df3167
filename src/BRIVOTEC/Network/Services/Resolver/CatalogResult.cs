/*
 * Reports whether a catalog write changed anything, and which adapter entries to forward to.
 */
using System.Collections.Generic;

namespace BRIVOTEC.Network.Services.Resolver
{
    public class CatalogResult
    {
        public bool Modified;

        public List<ServiceAdapterEntry> Forwards;
    }
}
