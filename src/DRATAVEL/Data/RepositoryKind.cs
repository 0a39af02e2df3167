namespace DRATAVEL.Data
{
    /// <summary>
    /// Describes the kind of repository
    /// </summary>
    public enum RepositoryKind
    {
        /// <summary>
        /// Standalone repository service
        /// </summary>
        Standard = 0,
        /// <summary>
        /// Distributed repository service (consensus of multiple nodes)
        /// </summary>
        Distributed = 1
    }
}
