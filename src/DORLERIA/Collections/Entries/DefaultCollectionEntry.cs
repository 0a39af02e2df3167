/*
 * Ties a collection entry that is not local to a file system obtained from the collection manager.
 * ValidateProjector creates that file system and, when its IO raises namespace events, subscribes
 * two handlers. Namespace inserts are forwarded to the manager as change notifications once the
 * entry is ready. Manifest changes are reported to a mount manager if one is registered. The
 * master repository is read from the file system's replication bindings each time it is asked for.
 */
using System.Linq;

using Common;

using DORLERIA.FileSystems;
using DORLERIA.Repositories;
using DORLERIA.Interfaces;
using DORLERIA.Namespaces;

using DORLERIA.Collections.Abstract;

namespace DORLERIA.Collections.Entries
{
	/// <summary>Represents a collection using arbitrary backends.</summary>
	/// <remarks>Unifies different types of caching or CMSes into a common userspace.</remarks>
	/// <seealso cref="DORLERIA.Collections.Entries.LocalCollectionEntry"/>

	internal class DefaultCollectionEntry : CollectionProjectorEntry
	{
		public override bool IsLocal => false;

		public override IRepositoryLocator MasterRepository => GetMasterRepository();

		// ICollectionManagerEntry

		public DefaultCollectionEntry (ICollectionPresenter parent,string uri) : base(parent, uri)
		{
		}

		// CollectionProjectorEntry

		protected sealed override IFileSystemProjector ValidateProjector()
		{
			IFileSystemProjector fs = this.Collections.CreateFileSystem(this);

			// Events are subscribed only when the IO layer implements INamespaceEvents; any other
			// file system produces no change notifications from this entry.
			if (fs.IO is INamespaceEvents events)
			{
				events.Inserted += OnNamespaceInserted;
				events.ManifestChanged += OnManifestChanged;
			}

			return fs;
		}

		private void OnNamespaceInserted (object sender,NamespaceEventArgs e)
		{
			// Other event codes, and inserts that arrive before the entry is ready, are dropped
			// rather than forwarded.
			if (e.Code == NamespaceEventCode.Inserted && IsReady)
				this.Collections.NotifyChange(this, e.ChangeSet);
		}

		private void OnManifestChanged (object sender,NamespaceEventArgs e)
		{
			// When no IMountManager service is available the manifest change is silently ignored.
			if (this.Collections.TryGetService<IMountManager>() is IMountManager mm)
				mm.Report(this);
		}

		private IRepositoryLocator GetMasterRepository()
		{
			IRepositoryLocator master = null;

			// The result is null when the file system does not replicate or has no bindings; with
			// several bindings only the first is used.
			if (FS is IFileSystemReplication fsr)
				master = fsr.RepositoryBindings.FirstOrDefault();

			return master;
		}
	}
}
