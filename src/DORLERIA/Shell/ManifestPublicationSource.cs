/*
 * Wraps an existing publication manifest as an IPublicationSource, so code that publishes from a
 * source can work with that manifest. Most members read straight through to the wrapped manifest
 * M. The content type is derived from the manifest's template, and repository names are resolved
 * to locators through RepositoryManager.Lookup. The author is supplied separately to the
 * constructor, and CanManifestBeSaved is fixed at false.
 */
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Changes;
using DORLERIA.Repositories;
using Security.Context;
using DORLERIA.Security;

namespace DORLERIA.Shell
{
    public class ManifestPublicationSource : IPublicationSource
    {
        /// <summary>
        /// Set once in the constructor and never null.
        /// </summary>
        IPublicationManifest M { get; }

        public PublicationACL AccessControl => throw new NotImplementedException();

        public IEnumerable<byte[]> Anchors => M.Anchors;

        public ISecurityContext Author { get;  }

        public bool CanManifestBeSaved => false;

        public ChangeSet ChangeSet => throw new NotImplementedException();

        public string CollectionTemplate => throw new NotImplementedException();

        public string CollectionURI => M.CollectionURI;

        /// <summary>
        /// The content type comes from the manifest template through
        /// GetManifestRepositoryContentType, not from a stored value.
        /// </summary>
        public string ContentType => M.Template.GetManifestRepositoryContentType();

        public string DisplayName => M.DisplayName;

        public string Description => M.Description;

        public bool HasCollectionSecurity => throw new NotImplementedException();

        public ManifestKind Kind => M.Template;

        public IPublicationManifest ManifestToPublish => M;

        public SharingGroup Sharing => throw new NotImplementedException();

        public bool ParticipantNotificationRequired => throw new NotImplementedException();

        public DateTime PublicationDate => M.PublicationDate;

        public string PublicationIdentifier => M.PublicationIdentifier;

        public IEnumerable<PublicationResult> Publications => M.Publications;

        public IEnumerable<PublicationReference> References => M.References;

        /// <summary>
        /// Select is lazy, so the lookups run again on each enumeration. The property is null when
        /// the manifest lists no repositories.
        /// </summary>
        public IEnumerable<IRepositoryLocator> Repositories => M.Repositories?.Select(r => RepositoryManager.Lookup(r));

        public bool WasManifestLoaded => throw new NotImplementedException();

        public ManifestPublicationSource(IPublicationManifest manifest, ISecurityContext author)
        {
            // A null manifest is rejected at once, while a null author is accepted.
            M = manifest ?? throw new ArgumentNullException(nameof(manifest));
            Author = author;
        }

        public IEnumerable<PublicationResult> GetNotifications(SharingParticipant sp)
        {
            throw new NotImplementedException();
        }

        public void ReportPublication(PublicationResultCollection result, SharingParticipant sp = null)
        {
            throw new NotImplementedException();
        }

        public void SetPublications(IEnumerable<PublicationResult> existing)
        {
            throw new NotImplementedException();
        }
    }
}
