using BRIVOTEC.Consensus.Data.Persistent;
using BRIVOTEC.Network;

namespace BRIVOTEC.Consensus.Client;

/// <summary>
/// Provides for viewing of certain contingent information
/// </summary>
public interface IContingentViewer
{
    /// <summary>
    /// Entry this viewer belongs to.
    /// </summary>
    IContingentEntry Entry { get; }

    /// <summary>
    /// Asynchronous method to retrieve a content reader instance for a contingent
    /// </summary>
    Task<IContentReader> GetContentReader(string name, string? format = null);

    /// <summary>
    /// Reloads the information the viewer shows.
    /// </summary>
    void Refresh();
}
