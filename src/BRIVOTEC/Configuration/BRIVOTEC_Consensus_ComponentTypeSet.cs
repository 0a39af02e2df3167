/*
 * Lists consensus node, content locator, manifest, result exception, serializer and P4759
 * authentication types in one static type array.
 */
namespace BRIVOTEC.Configuration;

using BRIVOTEC.Consensus;
using BRIVOTEC.Contingent;
using BRIVOTEC.Security;
using BRIVOTEC.Security.P4759;
using BRIVOTEC.Storage.Data;
using BRIVOTEC.Storage.Exceptions;
using BRIVOTEC.Storage.Serialization;
using BRIVOTEC.Consensus.Serialization;

internal class BRIVOTEC_Consensus_ComponentTypeSet
{
    /// <summary>
    /// P4759AuthClient and P4759AuthServer both also appear in the network set's list.
    /// </summary>
    private static readonly Type[] _types =
    [
        typeof(ConsensusNode),
        typeof(NetworkConsensusNode),
        typeof(ContentLocatorSerializer),
        typeof(UnexpectedResultException),
        typeof(UnsuccessfulResultException),
        typeof(ContentLocatorCollection),
        typeof(ContingentManifestCache),
        typeof(P4759AuthClient),
        typeof(P4759AuthServer),
        typeof(ManifestHeaderSerializer),
    ];
}
