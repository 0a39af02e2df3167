using System;
using System.Linq;
using System.IO;

using Common;
using DORLERIA.Changes;
using DORLERIA.Collections;
using DORLERIA.Diagnostics;
using DORLERIA.Content;
using DORLERIA.Extensions;
using DORLERIA.Manifest;
using DORLERIA.Streams;
using DORLERIA.Replication.Data;
using DORLERIA.Interfaces;

namespace DORLERIA.FileSystems
{
    /// <summary>
    /// The DORLERIAWorkspaceProjector class represents a workspace as a union of collections, emulating a UNIX-like file-system using emulated mount-points.
    /// </summary>
    public partial class DORLERIAWorkspaceProjector: IFileSystemProjector
    {
        /// <inheritdoc/>
        public string CollectionName => "R4462-05:TODO:CollectionName";

        /// <inheritdoc/>
        public IRepositoryLocator DefaultRepository => Workspace.DefaultRepository;

        /// <summary>
        /// Gets the unique identifier of this DORLERIAWorkspaceProjector object, that is assigned at the object construction.
        /// </summary>
        protected int ID { get; }

        /// <inheritdoc/>
        public INamespaceIO IO => Workspace;

        /// <summary>
        /// Gets the content system workspace.
        /// </summary>
        public ICollectionManager Workspace { get; }

        /// <inheritdoc/>
        public string URI => "dorleria:workspace";

        /// <summary>
        /// Constructs an instance of DORLERIAWorkspaceProjector based on a given instance of ICollectionManager.
        /// </summary>
        /// <param name="workspace">An instance of ICollectionManager.</param>
        public DORLERIAWorkspaceProjector(ICollectionManager workspace)
        {
            ID = ObjectIDFactory.Allocate();

            Workspace = workspace;
        }

        /// <inheritdoc/>
        public override string ToString() => GetType().Name + "(" + ID.ToString() + ")";

        /// <inheritdoc/>
        public void Dispose()
        {
        }

        /// <inheritdoc/>
        public void CreateDirectory(string pathspec)
        {
            var path = PathBuilder.Parse(pathspec);

            // GetStats resolves the collection whose presentation path is a prefix of the given
            // path; a null entry means no mounted collection covers it, so the directory cannot be
            // created anywhere.
            Workspace.GetStats(out ICollectionManagerEntry stats, path);

            if (stats == null)
                throw new NotSupportedException("E4377-14: the specified path is not associated with a collection.");

            // The collection's own file system sees paths relative to its mount point, so the
            // leading presentation-path segments are dropped; for a collection at /a/b, the path
            // /a/b/c/d becomes c/d.
            stats.FS.CreateDirectory(path.Skip(stats.PresentationPath.Length).ToPath());
        }

        /// <inheritdoc/>
        public void Delete(string pathspec)
        {
            var path = PathBuilder.Parse(pathspec).ToArray();

            // Here the returned change, not the collection entry, decides the outcome: a missing
            // or hidden element is silently ignored instead of raising an error.
            var dstats = Workspace.GetStats(out ICollectionManagerEntry stats, path);

            if (dstats != null && dstats.IsUserVisible())
            {
                stats.FS.Delete(path.Skip(stats.PresentationPath.Length).ToPath());
            }
        }

        /// <inheritdoc/>
        public Stream OpenFile(string pathspec, FileMode mode = FileMode.OpenOrCreate, FileAccess access = FileAccess.ReadWrite)
        {
            Stream result;

            var path = PathBuilder.Parse(pathspec);

            Workspace.GetStats(out ICollectionManagerEntry stats, path);

            if (stats != null)
            {
                // Only collections whose file system is itself a projector can open streams; any
                // other kind of file system is rejected rather than falling back.
                if (stats.FS is IFileSystemProjector fs)
                    result = fs.OpenFile(path.Skip(stats.PresentationPath.Length).ToPath(), mode, access);
                else
                    throw new NotSupportedException("E4377-17: file-system unavailable.");
            }
            else
                throw new NotSupportedException("E4377-18: collection unavailable.");

            return result;
        }

        /// <inheritdoc/>
        public DORLERIA.Changes.Change Stats(string pathspec) => IO.GetStats(pathspec);

        /// <inheritdoc/>
        public System.Collections.Generic.IEnumerable<string> GetFiles(string pathspec) => IO.GetFiles(pathspec);
    }
}
