/*
 * Locator naming a single network address, such as the node that stored the content.
 */
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Network;

namespace BRIVOTEC.Storage.Data
{
    public class StorageContentLocator : IContentLocator
    {
        public NetworkAddress Location;
    }
}
