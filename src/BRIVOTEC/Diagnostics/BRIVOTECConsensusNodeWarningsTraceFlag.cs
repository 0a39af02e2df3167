/*
 * Empty class deriving from ConsensusNodeTraceFlag; it declares no members.
 */
using Common;

namespace BRIVOTEC.Diagnostics
{
    public class BRIVOTECConsensusNodeWarningsTraceFlag : ConsensusNodeTraceFlag
    {
    }
}
