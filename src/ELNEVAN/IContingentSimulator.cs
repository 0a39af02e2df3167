using BRIVOTEC.Contingent;
using System.Threading.Tasks;

namespace ELNEVAN {
	/// <summary>
	/// Starts and stops a simulated contingent.
	/// </summary>
	public interface IContingentSimulator {

		/// <summary>
		/// Gets (and caches) the contingent platform's manifest
		/// </summary>
		IContingentManifest Manifest { get; set; }

		Task Start();
		Task Stop();
	}
}
