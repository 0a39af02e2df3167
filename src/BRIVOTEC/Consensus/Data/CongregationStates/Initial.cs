/*
 * Declares an empty congregation state that only inherits from CongregationState.
 */
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Network;
using DRATAVEL.Data;

namespace BRIVOTEC.Consensus.Data.CongregationStates
{
    class Initial : CongregationState
	{
	}
}
