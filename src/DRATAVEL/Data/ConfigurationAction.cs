namespace DRATAVEL.Data
{
    /// <summary>
    /// Enumerator for control request type
    /// </summary>
    public enum ConfigurationAction
    {
        /// <summary>
        /// StorageKeyAssign, RepositoryLocationSet and RepositoryOwnerSet follow with values 1 to
        /// 3.
        /// </summary>
        Unspecified = 0,
        /// <summary>
        /// Service keys assignment
        /// </summary>
        StorageKeyAssign = 1,
        /// <summary>
        /// Primary repository location set
        /// </summary>
        RepositoryLocationSet = 2,
        /// <summary>
        /// Setting old repository reference with new primary lctn
        /// </summary>
        RepositoryOwnerSet = 3
    }
}
