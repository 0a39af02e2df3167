/*
 * Defines repository feature values and the status of a repository manifest, where Unknown is 0
 * and therefore the default.
 */
namespace DORLERIA.Repositories.Data
{
    /// <summary>
    /// This enum has no zero member, so a default RepositoryFeature value matches neither named
    /// feature.
    /// </summary>
    public enum RepositoryFeature
    {
        IsUserCatalog = 1,
        IsPublicationCatalog = 2,
    }

    public enum RepositoryManifestStatus
    {
        Unknown = 0,
        Available = 1,
        Unavailable = 2,
        Error = 9,
    }
}
