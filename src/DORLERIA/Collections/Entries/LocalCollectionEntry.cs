/*
 * Maps a collection onto a local path, building its projector directly as a
 * LocalFileSystemProjector over LocalPath, with no replication or namespace event wiring.
 */
using System;

using DORLERIA.FileSystems;
using DORLERIA.Interfaces;

using DORLERIA.Collections.Abstract;

namespace DORLERIA.Collections.Entries
{
	/// <summary>Represents a local (net mapped) collection.</summary>
	/// <seealso cref="DORLERIA.Collections.Entries.DefaultCollectionEntry"/>

	internal class LocalCollectionEntry : LocalCollectionProjectorEntry
	{
		public LocalCollectionEntry (ICollectionPresenter parent,Uri uri,string localpath) : base(parent, uri, localpath)
		{
		}

		protected override IFileSystemProjector ValidateProjector() => new LocalFileSystemProjector(this.LocalPath);
	}
}
