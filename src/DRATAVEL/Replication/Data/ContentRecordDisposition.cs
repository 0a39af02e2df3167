namespace DRATAVEL.Replication.Data
{
    /// <summary>
    /// Specifies how a cntent item replication record is inclised in the replicaiton stream
    /// </summary>
    public enum ContentRecordDisposition
    {
        /// <summary>
        /// Unspecified
        /// </summary>
        None = 0,
        /// <summary>
        /// Content is stored in the catalog
        /// </summary>
        StoredInCatalog = 1,
        /// <summary>
        /// Content is included in the replication file
        /// </summary>
        ContentIncluded = 2
    }
}
