/*
 * Serves a read-only, non-local collection backed by a projector that is created lazily on the
 * first access to FS, IO or Projector. Acquiring completes at once with a null result rather than
 * the projector.
 */
using System;

using DORLERIA.Changes;
using DORLERIA.Collections.Abstract;
using DORLERIA.Content;
using DORLERIA.Converters;
using DORLERIA.FileSystems;
using DORLERIA.Namespaces;
using DORLERIA.Publications;

namespace DORLERIA.Collections.Entries
{
    internal class PublicationCacheCollectionEntry : CollectionEntry
    {
        public override bool IsLocal => false;

        public PublicationCacheCollectionEntry(ICollectionPresenter parent, string uri)
            : base(parent, uri)
        {
            // Lazy's default mode builds the projector once even under concurrent access, and FS
            // and IO share that instance.
            _projector = new Lazy<PublicationCacheProjector>(() => new PublicationCacheProjector());

            this.AddHandler<AcquireEvent>(ProcessAcquire);
        }

        public override IFileSystemProjector FS => Projector;

        public string CollectionName => "quasadex:built-in:search-results";

        public IRepositoryLocator DefaultRepository => null;

        /// <summary>
        /// The same projector instance also serves as the namespace IO.
        /// </summary>
        public INamespaceIO IO => Projector;

        public override bool IsWritable => false;

        protected PublicationCacheProjector Projector => _projector.Value;

        private readonly Lazy<PublicationCacheProjector> _projector;

        /// <summary>
        /// Completes immediately with null; callers that need the projector read FS instead.
        /// </summary>
        private void ProcessAcquire(AcquireEvent e)
        {
            e.Complete(null);
        }
    }
}
