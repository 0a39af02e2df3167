namespace BRIVOTEC.Consensus.Data
{
    /// <summary>
    /// Status values of a replication result; the result carries them as a plain int, and a
    /// result nobody marked as failed keeps zero.
    /// </summary>
    public static class ResponseStatus
    {
        public const int Success = 0;
    }
}
