using BRIVOTEC.Network;

namespace BRIVOTEC.MIF.Abstract
{
    /// <summary>
    /// Context passed to MIF queries.
    /// </summary>
    public interface IMIFQueryContext
    {
        /// <summary>
        /// The adapter acting on behalf of the MIF client instance
        /// </summary>
        INetworkAdapter Adapter { get; }
    }
}
