namespace DRATAVEL.Data
{
    /// <summary>
    /// Enumerator for content event codes
    /// </summary>
    public enum ContentEventCode
    {
        /// <summary>
        /// Values stand for changes to the local cache.
        /// </summary>
        Unspecified = 0,
        LocalCacheInserted = 1,
        LocalCacheDeleted = 2
    }
}
