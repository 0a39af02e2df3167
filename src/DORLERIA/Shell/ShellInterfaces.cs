/*
 * Declares shell contracts for drive mapping and for publication sources. A drive mapping provider
 * connects a workspace with parameters and returns an untyped handle object, and Disconnect takes
 * an object handle. IPublicationSource exposes what a publication reads: author, change set,
 * access control, sharing group, manifest, repositories, references and existing publications. It
 * receives results through SetPublications and ReportPublication.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DORLERIA.Shell
{
    public interface IAONDriveMapping
    {
        Task Start();
        Task Stop();
    }

    public interface IDriveMappingProvider
    {
        string Name { get; }

        /// <summary>
        /// The returned handle is typed only as object.
        /// </summary>
        Task<object> Connect(IWorkspace workspace, DORLERIA.Shell.Data.DriveMappingParameters parameters);
        Task Disconnect(object handle);
    }

    public interface IPublicationSource
    {
        DORLERIA.Publications.PublicationACL AccessControl { get; }
        IEnumerable<byte[]> Anchors { get; }
        global::Security.Context.ISecurityContext Author { get; }
        bool CanManifestBeSaved { get; }
        DORLERIA.Changes.ChangeSet ChangeSet { get; }
        string CollectionTemplate { get; }
        string CollectionURI { get; }
        string ContentType { get; }
        string DisplayName { get; }
        string Description { get; }
        bool HasCollectionSecurity { get; }
        DORLERIA.Manifest.ManifestKind Kind { get; }
        IPublicationManifest ManifestToPublish { get; }
        DORLERIA.Publications.SharingGroup Sharing { get; }
        bool ParticipantNotificationRequired { get; }
        DateTime PublicationDate { get; }
        string PublicationIdentifier { get; }
        IEnumerable<DORLERIA.Publications.Data.PublicationResult> Publications { get; }
        IEnumerable<DORLERIA.Publications.Data.PublicationReference> References { get; }
        IEnumerable<IRepositoryLocator> Repositories { get; }
        bool WasManifestLoaded { get; }

        /// <summary>
        /// GetNotifications returns results for one sharing participant, while ReportPublication's
        /// participant defaults to null.
        /// </summary>
        IEnumerable<DORLERIA.Publications.Data.PublicationResult> GetNotifications(DORLERIA.Publications.Data.SharingParticipant sp);
        void SetPublications(IEnumerable<DORLERIA.Publications.Data.PublicationResult> existing);
        void ReportPublication(DORLERIA.Publications.Data.PublicationResultCollection result, DORLERIA.Publications.Data.SharingParticipant sp = null);
    }
}
