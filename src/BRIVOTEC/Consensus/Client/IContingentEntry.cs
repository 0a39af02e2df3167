using BRIVOTEC.Contingent;
using BRIVOTEC.MIF.Abstract;
using BRIVOTEC.Network;
using DRATAVEL;

namespace BRIVOTEC.Consensus.Client;

/// <summary>
/// Entry point for one contingent; disposing it ends access to its node, client and viewer.
/// </summary>
public interface IContingentEntry : IDisposable
{
    INetworkAdapter Adapter { get; }
    string ContingentName { get; }
    
    /// <summary>
    /// The manifest associated with the contingent
    /// </summary>
    IContingentManifest Manifest { get; }
    /// <summary>
    /// The viewer interface that provides access to informational data supplied to HTTP content provider
    /// </summary>
    IContingentViewer Viewer { get; }


    /// <summary>
    /// Retrieve the manifest asynchronously
    /// </summary>
    Task<IContingentManifest> GetManifestAsync();

    /// <summary>
    /// Provides the simulator associated with the contingent entry instance
    /// </summary>
    Task<IContingentSimulator?> GetSimulatorAsync();

    /// <summary>
    /// Retrieves the client node instance that may be used by code that seeks to interface with the local
    /// contingent
    /// </summary>
    Task<IContingentClientNode> GetNode();

    /// <summary>
    /// Creates a client that authenticates with the given certificate.
    /// </summary>
    Task<IBRIRORIOClient> GetClient(System.Security.Cryptography.X509Certificates.X509Certificate2 credential);

    /// <summary>
    /// Attaches a simulator instance, later returned by GetSimulatorAsync.
    /// </summary>
    void SetSimulator(object simulatorinstance);
}

/// <summary>
/// Simulated contingent, driven by the manifest it holds.
/// </summary>
public interface IContingentSimulator
{
    IContingentManifest Manifest { get; set; }
    Task Start();
    Task Stop();
}
