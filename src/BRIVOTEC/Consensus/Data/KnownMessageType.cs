namespace BRIVOTEC.Consensus.Data
{
    /// <summary>
    /// Message-type byte that opens a frame in a consensus message body.
    /// </summary>
    public enum KnownMessageType : byte
    {
        ManifestHeader = 1
    }
}
