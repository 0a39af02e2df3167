using ELNEVAN.Monitoring.Abstract;
using ELNEVAN.Monitoring.Data;
using System.Threading.Tasks;

namespace ELNEVAN {
	/// <summary>
	/// Read-only view of a contingent through its entry.
	/// </summary>
	public interface IContingentViewer {
		IContingentEntry Entry { get; }

		/// <summary>
		/// The obtained <see cref="ContingentNodeCollection"/> for this <see cref="ContingentEntry"/>.
		/// Each <see cref="ContingentEntry"/> caches a copy of the <see cref="ContingentNodeCollection"/> 
		/// that is refreshed and returned by this method.
		/// </summary>
		Task<ContingentNodeCollection> GetContingentNodes();
		/// <summary>
		/// A null format leaves the choice of format to the implementation.
		/// </summary>
		Task<IContentReader> GetContentReader(string name, string format = null);
	}
}
