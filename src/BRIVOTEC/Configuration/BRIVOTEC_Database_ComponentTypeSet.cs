/*
 * Lists the database factory and the consensus key and node setup data types in one static array.
 */
namespace BRIVOTEC.Configuration;

using BRIVOTEC.Consensus.Data.Persistent;
using BRIVOTEC.Consensus.Database;

internal class BRIVOTEC_Database_ComponentTypeSet
{
    private static readonly Type[] _types =
    [
        typeof(BRIVOTECDatabaseFactory),
        typeof(ConsensusKeySetupData),
        typeof(ConsensusNodeSetupData),
    ];
}
