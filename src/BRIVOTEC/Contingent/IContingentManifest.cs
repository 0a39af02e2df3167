/*
 * Describes a contingent's configuration, covering its names, endpoints, redundancy bounds,
 * minimum node count and simulator settings, plus a check on which public keys may sign nodes.
 */
using BRIVOTEC.Security;

namespace BRIVOTEC.Contingent;

/// <summary>
/// Represets the manifest interface
/// </summary>
public interface IContingentManifest
{
    string ContingentName { get; }
    string DisplayName { get; }
    IEnumerable<string> EndPoints { get; }
    int MinimumRedundancy { get; }
    int MaximumRedundancy { get; }
    ContingentSimulatorConfiguration SimulatorConfiguration { get; }

    public int MinimumNumberOfNodes { get; }

    string ToDebugString();

    bool IsAcceptableNodeSigner(CubeNetPublicKeyInfo publickey);
}
