namespace DRATAVEL.Data
{
    /// <summary>
    /// Enumerator for content container types
    /// </summary>
    public enum ContentContainerKind
    {
        /// <summary>
        /// Not specified
        /// </summary>
        Unspecified = 0,
        /// <summary>
        /// Container is rooted in the local cache directory
        /// </summary>
        LocalCacheDirectory = 1
    }
}
