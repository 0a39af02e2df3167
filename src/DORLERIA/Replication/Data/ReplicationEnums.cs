/*
 * Defines the tags that label elements of replication data and the states a replicator reports.
 */
namespace DORLERIA.Replication.Data
{
    /// <summary>
    /// EndOfRecord is 0. Tags 1 to 5 and tags 64 to 75 form two separate numeric blocks, so the
    /// values are not contiguous.
    /// </summary>
    public enum ReplicationElementTag
    {
        EndOfRecord = 0,
        CollectionManifest4381 = 1,
        Access = 2,
        ChangeSet = 3,
        Manifest = 4,
        ProtectedPublication = 5,
        Locator = 64,
        CollectionURI = 65,
        DisplayName = 66,
        ChangeSetIdentifier = 67,
        ChangeSetTime = 68,
        UserName = 69,
        ContentType = 70,
        PublicationKey = 71,
        Content = 72,
        KeyIdentifier = 73,
        ContentKey = 74,
        RepositoryLocations = 75,
    }

    /// <summary>
    /// This is the type that IReplicator.GetReplicatorState returns; Unspecified is 0 and therefore
    /// the default.
    /// </summary>
    public enum ReplicatorState
    {
        Unspecified = 0,
        Setup = 100,
        Ready = 200,
        Unavailable = 404,
        Failed = 500,
    }
}
