/*
 * Declares the editable form of IPublicationManifest. Add and Remove calls work on single anchors,
 * keywords, references, repositories, participants and properties, while Set calls assign
 * properties, permissions, publications, publisher info, publishers, keywords and services.
 */
using DORLERIA.Publications.Data;
using DORLERIA.Publications;
using System.Collections.Generic;

namespace DORLERIA.Manifest {
  public interface IPublicationManifestTemplate : IPublicationManifest {
    void AddAnchor(byte[] anchor);
    void AddKeywords(IEnumerable<ManifestKeyword> keywords);
    void AddReference(PublicationReference pubref);
    void AddRepository(string location);
    void AddRepositories(IEnumerable<string> location);
    void RemoveRepository(string location);
    void AddParticipant(SharingParticipant participant);
    void AddParticipants(SharingGroup sgroup);
    void ClearKeywords();
    /// <summary>
    /// Unlike RemoveRepository and RemoveProperty, RemoveParticipant returns a bool.
    /// </summary>
    bool RemoveParticipant(string username);
    void RemoveProperty(string propname);
    void SetPropertyText(string propname, string textvalue, bool required = false);
    void SetPermission(string username, PublicationPermission permission);
    /// <summary>
    /// replace defaults to false.
    /// </summary>
    void SetPermissions(PublicationACL acl, bool replace = false);
    void SetPublications(IEnumerable<PublicationResult> publications, SharingParticipant sp = null);
    void SetPublisherInfo(PublisherInfo info);
    void SetPublishers(IEnumerable<string> locations);
    void SetKeywords(params string[] text);
    void SetKeywords(IEnumerable<ManifestKeyword> keywords);
    void SetServices(IEnumerable<ServiceDescriptor> services);
  }
}
