/*
 * Mounts a zip archive as a read-only collection, reading from a supplied stream or else from the
 * local path. The zip namespace is built lazily once, and each projector the base requests wraps
 * that same namespace. The nested projector forwards listing, directory creation and stats to the
 * namespace and returns streams only for zip content. It throws for deletion and for
 * CollectionName.
 */
using System;
using System.IO;

using Common;

using DORLERIA.Collections.Abstract;
using DORLERIA.Content;
using DORLERIA.Extensions;
using DORLERIA.FileSystems;
using DORLERIA.Namespaces;

namespace DORLERIA.Collections.Entries
{
    internal class ZipFileCollectionEntry : LocalCollectionProjectorEntry
    {
        /// <summary>
        /// Created on the first ValidateProjector call and shared by every projector made
        /// afterwards.
        /// </summary>
        private readonly Lazy<ZipFileNamespace> _zipns;
        /// <summary>
        /// Optional caller-supplied stream; when present it takes precedence over LocalPath.
        /// </summary>
        private readonly Stream _zipcontent;

        public override bool IsWritable => false;

        public ZipFileCollectionEntry(ICollectionPresenter parent, Uri uri, string localpath, Stream content = null)
            : base(parent, uri, localpath)
        {
            _zipns = new Lazy<ZipFileNamespace>(ValidateNamespace);
            _zipcontent = content;
        }

        /// <summary>
        /// Source is set to the stream when one was given, else to the path string. This class
        /// never disposes the supplied stream.
        /// </summary>
        private ZipFileNamespace ValidateNamespace()
        {
            var rc = new ZipFileNamespace();

            if (_zipcontent != null)
            {
                rc.Source = _zipcontent;
            }
            else
            {
                rc.Source = LocalPath;
            }

            return rc;
        }

        /// <summary>
        /// Each call returns a new wrapper, but all wrappers share the one lazily built namespace.
        /// </summary>
        protected override IFileSystemProjector ValidateProjector()
        {
            var zipns = _zipns.Value;

            return new ZipFileSystemProjector(zipns);
        }

        /// <summary>
        /// Adapter from the zip namespace to the projector interface, holding no state besides the
        /// namespace.
        /// </summary>
        private class ZipFileSystemProjector : IFileSystemProjector
        {
            private readonly ZipFileNamespace _zipns;

            public string CollectionName => throw new NotSupportedException();

            public IRepositoryLocator DefaultRepository => null;

            public INamespaceIO IO => _zipns;

            public string WorkspaceURI => URI;

            public string URI { get; }
            public ZipFileSystemProjector(ZipFileNamespace zipns)
            {
                _zipns = zipns;
            }

            /// <summary>
            /// Releases nothing, so the namespace and any supplied stream stay open after the
            /// projector is disposed.
            /// </summary>
            public void Dispose()
            {
            }

            public void CreateDirectory(string pathspec)
            {
                IO.CreateDirectory(pathspec);
            }

            public System.Collections.Generic.IEnumerable<string> GetFiles(string pathspec)
            {
                return IO.GetFiles(pathspec);
            }

            public void Delete(string pathspec)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Mode and access are ignored, and the entry's content decides the result. A
            /// ZipFileContent entry returns its GetContent stream. Any other content type raises
            /// NotSupportedException, and an entry without content raises ArgumentException.
            /// </summary>
            public Stream OpenFile(string pathspec, FileMode mode = FileMode.OpenOrCreate, FileAccess access = FileAccess.ReadWrite)
            {
                var entry = Stats(pathspec);

                Stream rv;
                
                if (entry.Content is ZipFileContent zipContent)
                {
                    rv = zipContent.GetContent();
                }
                else
                {
                    if (entry.Content != null)
                    {
                        throw new NotSupportedException("E4476-12: content [" + entry.Content?.ToString() + "] was not supported.");
                    }
                    else
                    {
                        throw new ArgumentException("E4476-13: content unavailable.");
                    }
                }

                return rv;
            }

            /// <summary>
            /// Delegates to the namespace's GetStats; OpenFile relies on it to locate the entry.
            /// </summary>
            public DORLERIA.Changes.Change Stats(string pathspec)
            {
                return IO.GetStats(pathspec);
            }
        }
    }
}
