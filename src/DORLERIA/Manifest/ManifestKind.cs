/*
 * Enumerates the manifest kinds that IPublicationManifest reports for its template and collection
 * template. Values are explicit and run consecutively from 0 to 16. Zero is marked invalid and is
 * also what an unset field holds.
 */
using Common;

namespace DORLERIA.Manifest {
  public enum ManifestKind : int
  {
    Unspecified            = 0, // invalid
    ApplicationManifest    = 1,
    RepositoryManifest     = 2,
    RepositoryAdvertisement = 3,
    UserManifest           = 4,
    PublicationManifest    = 5,
    PrivateFolder          = 6,
    ChatConversation       = 7, // relevant for chat system
    SharedFolder           = 8,
    PublicationFrame       = 9,
    GroupManifest          = 10,
    Message                = 11,
    Posting                = 12,
    DomainManifest         = 13,
    MemberGroup            = 14,
    SubordinateGroup       = 15,
    OrganizationGroup      = 16
  }
}
