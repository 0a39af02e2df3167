/*
 * Declares another congregation state with no members beyond CongregationState.
 */
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Network;
using DRATAVEL.Data;

namespace BRIVOTEC.Consensus.Data.CongregationStates
{
    class ForwardAndWait : CongregationState
	{
	}
}
