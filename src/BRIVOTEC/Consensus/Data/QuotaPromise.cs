/*
 * Declares a quota promise that holds only the providing service endpoint.
 */
using BRIVOTEC.Network.Logical.Data;

namespace BRIVOTEC.Consensus.Data
{
    public class QuotaPromise
    {
        public ServiceEndpointDescriptor Provider;
    }
}
