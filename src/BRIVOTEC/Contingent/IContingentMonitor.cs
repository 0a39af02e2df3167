/*
 * Exposes a read-only view of one contingent's member monitors and synchronization status, and
 * looks up the monitor for a given address.
 */
using BRIVOTEC.Network;

namespace BRIVOTEC.Contingent;

public interface IContingentMonitor
{
    string ContingentName { get; }
    IReadOnlyCollection<IContingentNodeMonitor> Members { get; }
    IEnumerable<IContingentNodeMonitor> Nodes { get; }
    bool IsStatusPending { get; }

    bool IsSynchronized { get; }

    int NumberOfConsensusNodes { get; }

    /// <summary>
    /// The value is nullable, so callers must handle it being absent.
    /// </summary>
    byte[]? SOCMID { get; }

    /// <summary>
    /// Gets the memberguard for the specific address provided.
    /// </summary>
    IContingentNodeMonitor GetNodeGuard(NetworkAddress address, GuardDisposition disposition = GuardDisposition.Unspecified);
}
