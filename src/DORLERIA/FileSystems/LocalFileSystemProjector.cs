using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;

using Common;
using DORLERIA.Local;
using DORLERIA.Changes;
using DORLERIA.Extensions;
using DORLERIA.Manifest;
using DORLERIA.Streams;
using DORLERIA.Replication.Data;
using DORLERIA.Interfaces;

namespace DORLERIA.FileSystems
{
    /// <summary>
    /// The LocalFileSystemProjector class represents local system files and their contents within the scope of the DORLERIA file-system API.
    /// </summary>
    public partial class LocalFileSystemProjector: IFileSystemProjector
    {
        private readonly Lazy<LocalFileSystemNamespace> _io;
        private readonly string _localpath;

        /// <inheritdoc/>
        public IRepositoryLocator DefaultRepository => null;

        /// <inheritdoc/>
        public INamespaceIO IO => _io.Value;

        /// <inheritdoc/>
        public string CollectionName { get; set; }

        /// <inheritdoc/>
        public string URI { get; }

        /// <inheritdoc/>
        public LocalFileSystemProjector(string localpath = null)
        {
            // A null path means the process's current directory, captured once here, so later
            // changes to the current directory do not move this projector.
            _localpath = localpath ?? Directory.GetCurrentDirectory();

            // The namespace is opened lazily on first use of IO, so a bad path fails at the first
            // read or stat rather than in the constructor.
            _io = new Lazy<LocalFileSystemNamespace>(ValidateIO);

            // RelativeOrAbsolute lets a relative path construct without throwing; a rooted path
            // becomes a file URI.
            URI = new Uri(_localpath, UriKind.RelativeOrAbsolute).ToString();
        }

        /// <summary>
        /// Validates the LocalFileSystemNamespace.
        /// </summary>
        /// <returns>Returns the opened LocalFileSystemNamespace.</returns>
        private LocalFileSystemNamespace ValidateIO()
        {
            var result = new LocalFileSystemNamespace();

            result.Open(_localpath, out _);

            return result;
        }

        /// <inheritdoc/>
        public void Dispose()
        {
        }

        /// <inheritdoc/>
        public IEnumerable<string> GetFiles(string pathspec)
        {
            var path = PathBuilder.Parse(pathspec).ToArray();
            // Only file elements are listed, and each name is joined to the parsed request path,
            // so results are paths, not bare names.
            return IO.Read(new ReadOptions(pathspec)).Elements.Where(e => e.Kind == Template.file).Select(e => path.Concat(new[] { e.Name }).ToPath()).ToList();
        }

        /// <inheritdoc/>
        public DORLERIA.Changes.Change Stats(string pathspec) => IO.GetStats(pathspec);

        /// <inheritdoc/>
        public void CreateDirectory(string pathspec) => IO.CreateDirectory(pathspec);

        /// <summary>
        /// A missing file or directory is not an error; a directory goes with its contents.
        /// </summary>
        public void Delete(string pathspec) => IO.Write(ChangeSetFactory.CreateChangeSet().WithElement(ChangeSetFactory.Delete(pathspec)));

        /// <inheritdoc/>
        public Stream OpenFile(string pathspec, FileMode mode = FileMode.OpenOrCreate, FileAccess access = FileAccess.ReadWrite)
        {
            Stream result;

            // The request path is combined with the root without normalisation, so an absolute
            // pathspec replaces the root entirely, as Path.Combine does.
            var localpath = Path.Combine(_localpath, pathspec);
            var stats = Stats(pathspec);

            if (stats != null && stats.Kind.IsUserVisible())
            {
                // An existing visible element with CreateNew is rejected before touching the disk,
                // matching the FileMode contract.
                if (mode == FileMode.CreateNew)
                {
                    throw new ApplicationException("E4514-17: file exists.");
                }
                else
                {
                    // Only dynamic content is backed by a real local file; other visible content
                    // has no file to open and is reported as unavailable.
                    if (stats.Content is IDynamicStreamContent)
                    {
                        result = File.Open(localpath, mode, access);
                    }
                    else
                        throw new FileNotFoundException("E4424-26: file content unavailable.");
                }
            }
            else
            {
                // For a missing element, only modes that may create a file go to the disk; Open,
                // Truncate and Append fail here with file not found.
                if (ShouldCreateFile(mode))
                {
                    result = File.Open(localpath, mode, access);
                }
                else
                    throw new FileNotFoundException("E4424-25: file not found.");
            }

            return result;
        }

        /// <summary>
        /// Evaluates whether a file should be created given a FileMode argument.
        /// </summary>
        /// <param name="mode">The FileMode to evaluate.</param>
        private bool ShouldCreateFile(FileMode mode) => mode == FileMode.Create || mode == FileMode.CreateNew || mode == FileMode.OpenOrCreate;

        /// <summary>
        /// Not supported in this class, required by the interface.
        /// </summary>
        public CollectionReplicationStatus GetReplicationStatus() => throw new NotSupportedException();
   }
}
