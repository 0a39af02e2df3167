using DORLERIA.Changes;
using Common;
using System.Runtime.CompilerServices;
using DORLERIA.Interfaces;

namespace DORLERIA.Namespaces
{
	/// <summary>
	/// This interface is implemented by a configurator to provide
	/// a mechanism to offer a default set of read-only change set
	/// stores to the namespace, which may be overridden.
	/// </summary>
	public interface INamespaceChangeSetStores
	{
		/// <summary>
		/// Adds one store per call. Per the summary, these default stores are read-only and may be
		/// overridden.
		/// </summary>
		void AddChangeSetStore(IChangeSetStore store);
	}
}
