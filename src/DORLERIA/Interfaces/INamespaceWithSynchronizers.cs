using DORLERIA.Changes;
using DORLERIA.Serialization;
using Common;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Resources;
using System.Security.Cryptography;
using System.IO.Compression;


namespace DORLERIA.Interfaces
{
	/// <summary>
	/// While a namespace may implement this interface while being 
	/// named has different semantics than IChangeSetStore 
	/// for a namespace which contains change set stores.
	/// 
	/// Much of the code at this moment assumes that IChangeSetStore 
	/// and IChangeNamespace are applied to naerly the same object instance.
	/// </summary>
	public interface INamespaceWithSynchronizers
	{
		/// <summary>
		/// Lists the synchronizer collections this namespace holds.
		/// </summary>
		IEnumerable<ISynchronizerCollection> Synchronizers { get; }
		/// <summary>
		/// By default path is null and createif is true. A caller that wants only an existing
		/// collection must pass false.
		/// </summary>
		ISynchronizerCollection GetSynchronizerCollection(IEnumerable<string> path = null, bool createif = true);
	}
}
