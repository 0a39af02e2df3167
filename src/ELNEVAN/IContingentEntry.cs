/*
 * Entry point to one named contingent. It exposes the contingent's adapter, manifest and viewer.
 * It also asynchronously fetches the manifest, a simulator, a client node, or a client built from
 * an X509Certificate2 credential.
 */
using BRIVOTEC.Network;
using BRIVOTEC.Contingent;
using BRIVOTEC.Consensus.Client;
using DRATAVEL;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace ELNEVAN {
	public interface IContingentEntry {

		INetworkAdapter Adapter { get; }

		string ContingentName { get; }

		IContingentManifest Manifest { get; }

		IContingentViewer Viewer { get; }

		Task<IContingentManifest> GetManifestAsync();

		Task<IContingentSimulator> GetSimulatorAsync();

		Task<IContingentClientNode> GetNode();

		Task<IBRIRORIOClient> GetClient(X509Certificate2 credential);
	}
}
