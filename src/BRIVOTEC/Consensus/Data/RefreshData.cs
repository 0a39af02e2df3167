/*
 * Declares a refresh payload that lists the consensus keys involved.
 */
using BRIVOTEC.Network.Logical.Data;

namespace BRIVOTEC.Consensus.Data
{
    public class RefreshData
    {
        public ConsensusKey[] Keys;
    }
}
