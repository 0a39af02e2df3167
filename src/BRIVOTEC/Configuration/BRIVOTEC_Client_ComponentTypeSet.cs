/*
 * Collects the client-side component types: the contingent client node, its operation classes,
 * statistics conversion and data set, the security context, and the cube contingent client and
 * manager.
 */
namespace BRIVOTEC.Configuration;

using Common;
using BRIVOTEC.Network;
using BRIVOTEC.Security;
using BRIVOTEC.Consensus.Client;
using BRIVOTEC.Consensus.Client.Operations;
using BRIVOTEC.Consensus.Client.Operations.Abstract;
using BRIVOTEC.Consensus.Statistics;
using BRIVOTEC.Security.P4759;

internal class BRIVOTEC_Client_ComponentTypeSet
{
    /// <summary>
    /// Each entry is a typeof reference checked at compile time, so renaming or moving one of these
    /// types breaks this list at build.
    /// </summary>
    private static readonly Type[] _types =
    [
        typeof(ContingentClientNode),
        typeof(AttachOperation),
        typeof(QueryOperation),
        typeof(PutOperation),
        typeof(GetOperation),
        typeof(StatusOperation),
        typeof(AuthOperation),
        typeof(ControlOperation),
        typeof(HeadOperation),
        typeof(SubscribeOperation),
        typeof(StatisticsConverter),
        typeof(ConsensusStatisticsDataSet),
        typeof(FlowerBuilder),
        typeof(ClientSecurityContext),
        typeof(CubeContingentClient),
        typeof(CubeContingentManager),
    ];
}
