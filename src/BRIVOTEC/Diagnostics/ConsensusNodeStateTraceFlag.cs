/*
 * Declares a trace flag type derived from ConsensusNodeTraceFlag that adds no members.
 */
namespace BRIVOTEC.Diagnostics
{
    using Common;
    using BRIVOTEC.Consensus.Data;

    public class ConsensusNodeStateTraceFlag : ConsensusNodeTraceFlag { }
}
