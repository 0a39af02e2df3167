/*
 * Declares the read-only form of a publication manifest: identity and descriptive text, the
 * collection URI and template kinds, access control, anchors, keywords, participants, publishers,
 * repositories, services, references, publications and transformation rules. Save writes it to a
 * stream and ValidateSchema checks it against a schema. Error is exposed as a property holding an
 * Exception, so a manifest object can carry a failure that readers need to check.
 */
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using System;
using System.Collections.Generic;
using System.IO;

namespace DORLERIA {
  public interface IPublicationManifest {
    PublicationACL AccessControl { get; }
    IEnumerable<byte[]> Anchors { get; }
    string Author { get; }
    string CollectionURI { get; }
    DORLERIA.Manifest.ManifestKind CollectionTemplate { get; }
    string CommonName { get; }
    string Description { get; }
    string DisplayName { get; }
    Exception Error { get; }
    IEnumerable<string> KeywordTexts { get; }
    IEnumerable<ManifestKeyword> Keywords { get; }
    string MainContentURI { get; }
    string ManifestKindText { get; }
    IEnumerable<SharingParticipant> Participants { get; }
    string PublicationIdentifier { get; }
    IEnumerable<PublicationResult> Publications { get; }
    DateTime PublicationDate { get; }
    IEnumerable<string> Publishers { get; }
    PublisherInfo PublisherInfo { get; }
    IEnumerable<PublicationReference> References { get; }
    IEnumerable<string> Repositories { get; }
    IEnumerable<ServiceDescriptor> Services { get; }
    DORLERIA.Manifest.ManifestKind Template { get; }
    TransformationRules Transformations { get; }

    IEnumerable<PublicationResult> GetNotifications(SharingParticipant sp);
    string GetPropertyText(string argument);
    bool GetPropertyBoolean(string propname);
    void Save(Stream s);
    string ToDebugString();
    void ValidateSchema();
  }
}
