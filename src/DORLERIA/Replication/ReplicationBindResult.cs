using Common;

using DORLERIA.Changes;
using DORLERIA.Repositories;
using System.Linq;

namespace DORLERIA.Replication
{
	/// <summary>
	/// Encapsulates ReplicationTool operation result when subscribing
	/// for the collection replication.
	/// 
	///		IsWritable: when subscription succeed this flag indicates that
	///		the collection replication is writable
	///     
	///			If the subscription is performed as a peer to existing repository
	///			then it may turn 'true' to indicate that the local repository is 
	///			an Intended Boundary, hence the corresponding repository is local
	///			repository and writable as such.
	///			
	///			If the subscription is manifested at many repositories from the
	///			already existing collection, one of the repository is declared
	///			"Primary" and has to be writable while all others are "Replica"
	///			repositories and must be read-only. In that case the IsWritable
	///			marks the primary repository which has to receive writes as Intended
	///			Boundary.
	///			
	///		Manifest: is not null when the subscription succeeded, contains the
	///			collection manifest, and is null when the subscription failed.
	/// </summary>
	public class ReplicationBindResult
	{
		/// <summary>
		/// True when the bound repository is the one that should receive writes.
		/// </summary>
		public bool IsWritable;
		/// <summary>
		/// Null means the subscription failed.
		/// </summary>
		public Data.CollectionManifestPublication Manifest;
	}
}
